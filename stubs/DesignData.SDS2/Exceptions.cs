// Stand-in for the CAD program's .NET API (DesignData.SDS2.Exceptions).
namespace DesignData.SDS2.Exceptions;

public class InvalidValueException : Exception
{
    public InvalidValueException(string message) : base(message)
    {
    }
}
