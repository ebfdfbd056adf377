/*
 * Bundles what one document render needs: document, totals, company, customer, logo, layout, draft
 * flag, and optional predecessor or replaced-document references.
 */
using App.Core.Calculation;
using App.Core.Domain;

namespace App.Core.Documents;

public sealed record DocumentRenderModel(
	Document Document,
	DocumentTotals Totals,
	CompanyProfile Company,
	Customer? Customer,
	byte[]? Logo,
	DocumentLayout Layout,
	bool IsDraft,
	string? PredecessorNumber = null,
	DateOnly? PredecessorDate = null,
	decimal? LaborCosts35aInDeductions = null,
	string? ReplacesNumber = null,
	DateOnly? ReplacesDate = null);
