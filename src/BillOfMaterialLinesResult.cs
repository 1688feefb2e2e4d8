/*
 * Positional record types carrying bill-of-material data, where one result pairs a list of
 * material line rows with a list of sequence rows.
 */
using System.Collections.Generic;

namespace sds2_mcp;

/// <summary>
/// Record equality compares both lists by reference, so two results holding identical rows in
/// separate list instances are not equal.
/// </summary>
public record BillOfMaterialLinesResult(List<BillOfMaterialLineRow> Lines, List<BillOfMaterialSequenceRow> Sequences);

public record BillOfMaterialLineRow(
	string Table,
	int Index,
	string DrawingName,
	string Piecemark,
	string MinorMark,
	string Description,
	string Grade,
	double Length,
	int UnitQuantity,
	int TotalQuantity,
	double UnitWeight,
	double TotalWeight,
	string Revision,
	string LineNumber,
	string Remarks,
	bool IsLineHidden,
	string SurfaceFinish,
	string AdvanceMill);

public record BillOfMaterialSequenceRow(
	string Table,
	int Index,
	string DrawingName,
	string Name,
	int Quantity,
	string AdvanceMill);
