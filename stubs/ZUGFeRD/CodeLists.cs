// Stand-in for the code lists of the s2industries.ZUGFeRD library (not served here).
// Only the lists and values App.EInvoice uses; the codes are those of EN 16931 and its code lists.
namespace s2industries.ZUGFeRD;

/// <summary>UNTDID 1001 document type; the value is the code.</summary>
public enum InvoiceType
{
    PartialInvoice = 326,
    Invoice = 380,
    CreditNote = 381,
    CorrectionInvoice = 384,
    PrepaymentInvoice = 386,
    SelfBilledInvoice = 389,
    PartialConstructionInvoice = 875,
    PartialFinalConstructionInvoice = 876,
}

/// <summary>ISO 3166-1 alpha-2 country codes; ZZ stands for an unknown country.</summary>
public enum CountryCodes
{
    AD, AE, AF, AG, AI, AL, AM, AO, AQ, AR, AS, AT, AU, AW, AX, AZ, BA, BB, BD, BE, BF, BG, BH, BI,
    BJ, BL, BM, BN, BO, BQ, BR, BS, BT, BV, BW, BY, BZ, CA, CC, CD, CF, CG, CH, CI, CK, CL, CM, CN,
    CO, CR, CU, CV, CW, CX, CY, CZ, DE, DJ, DK, DM, DO, DZ, EC, EE, EG, EH, ER, ES, ET, FI, FJ, FK,
    FM, FO, FR, GA, GB, GD, GE, GF, GG, GH, GI, GL, GM, GN, GP, GQ, GR, GS, GT, GU, GW, GY, HK, HM,
    HN, HR, HT, HU, ID, IE, IL, IM, IN, IO, IQ, IR, IS, IT, JE, JM, JO, JP, KE, KG, KH, KI, KM, KN,
    KP, KR, KW, KY, KZ, LA, LB, LC, LI, LK, LR, LS, LT, LU, LV, LY, MA, MC, MD, ME, MF, MG, MH, MK,
    ML, MM, MN, MO, MP, MQ, MR, MS, MT, MU, MV, MW, MX, MY, MZ, NA, NC, NE, NF, NG, NI, NL, NO, NP,
    NR, NU, NZ, OM, PA, PE, PF, PG, PH, PK, PL, PM, PN, PR, PS, PT, PW, PY, QA, RE, RO, RS, RU, RW,
    SA, SB, SC, SD, SE, SG, SH, SI, SJ, SK, SL, SM, SN, SO, SR, SS, ST, SV, SX, SY, SZ, TC, TD, TF,
    TG, TH, TJ, TK, TL, TM, TN, TO, TR, TT, TV, TW, TZ, UA, UG, UM, US, UY, UZ, VA, VC, VE, VG, VI,
    VN, VU, WF, WS, YE, YT, ZA, ZM, ZW, ZZ
}

/// <summary>ISO 4217 currency codes.</summary>
public enum CurrencyCodes
{
    AED, AFN, ALL, AMD, ANG, AOA, ARS, AUD, AWG, AZN, BAM, BBD, BDT, BGN, BHD, BIF, BMD, BND, BOB,
    BOV, BRL, BSD, BTN, BWP, BYN, BZD, CAD, CDF, CHE, CHF, CHW, CLF, CLP, CNY, COP, COU, CRC, CUC,
    CUP, CVE, CZK, DJF, DKK, DOP, DZD, EGP, ERN, ETB, EUR, FJD, FKP, GBP, GEL, GHS, GIP, GMD, GNF,
    GTQ, GYD, HKD, HNL, HRK, HTG, HUF, IDR, ILS, INR, IQD, IRR, ISK, JMD, JOD, JPY, KES, KGS, KHR,
    KMF, KPW, KRW, KWD, KYD, KZT, LAK, LBP, LKR, LRD, LSL, LYD, MAD, MDL, MGA, MKD, MMK, MNT, MOP,
    MRU, MUR, MVR, MWK, MXN, MXV, MYR, MZN, NAD, NGN, NIO, NOK, NPR, NZD, OMR, PAB, PEN, PGK, PHP,
    PKR, PLN, PYG, QAR, RON, RSD, RUB, RWF, SAR, SBD, SCR, SDG, SEK, SGD, SHP, SLE, SLL, SOS, SRD,
    SSP, STN, SVC, SYP, SZL, THB, TJS, TMT, TND, TOP, TRY, TTD, TWD, TZS, UAH, UGX, USD, USN, UYI,
    UYU, UYW, UZS, VED, VES, VND, VUV, WST, XAF, XAG, XAU, XBA, XBB, XBC, XBD, XCD, XDR, XOF, XPD,
    XPF, XPT, XSU, XTS, XUA, XXX, YER, ZAR, ZMW, ZWL
}

/// <summary>UN/ECE Recommendation 20 unit codes the program knows.</summary>
public enum QuantityCodes
{
    C62, H87, XPP, HUR, MIN, DAY, WEE, MON, ANN, MTR, MTK, MTQ, KMT, KGM, TNE, LTR, SET, PR, LS, P1, KWH,
}

public enum TaxTypes { VAT }

/// <summary>UNTDID 5305 VAT category codes as EN 16931 uses them.</summary>
public enum TaxCategoryCodes { S, Z, E, AE, K, G, O, L, M }

/// <summary>VATEX exemption reason codes; the code is the name with '-' for '_'.</summary>
public enum TaxExemptionReasonCodes { Vatex_EU_AE }

/// <summary>Electronic address schemes (EAS): EM is e-mail, PublicAuthorityID the Leitweg-ID (0204).</summary>
public enum ElectronicAddressSchemeIdentifiers { EM, PublicAuthorityID }

/// <summary>VA: VAT identification number, FC: tax number.</summary>
public enum TaxRegistrationSchemeID { VA, FC }

/// <summary>UNTDID 4461 payment means; the value is the code.</summary>
public enum PaymentMeansTypeCodes { SEPACreditTransfer = 58 }

public enum PaymentTermsType { Skonto }

/// <summary>Reason codes of allowances, written as their name.</summary>
public enum AllowanceReasonCodes { FC }

public enum ZUGFeRDVersion { Version23 }

/// <summary>The profile a document claims in its guideline id.</summary>
public enum Profile { Unknown, Minimum, BasicWL, Basic, EN16931, Extended, XRechnung1, XRechnung }
