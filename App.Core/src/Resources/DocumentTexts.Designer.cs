namespace App.Core.Resources {
    public static class DocumentTexts {
        
        private static global::System.Resources.ResourceManager s_resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                return s_resourceManager ?? (s_resourceManager = new global::System.Resources.ResourceManager(typeof(DocumentTexts)));
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>
        ///   Helper for building string resource lookups from the 
        ///   strongly typed property accessors below.
        ///   This method should never be invoked with a <c>null</c> value for
        ///   <paramref name="resourceKey"/>.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [return: global::System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(defaultValue))]
        internal static string GetResourceString(string resourceKey, string defaultValue = null)
            => ResourceManager.GetString(resourceKey, Culture) ?? defaultValue;

        public static string Title_Offer {
            get {
                return GetResourceString("Title_Offer");
            }
        }
        public static string Title_OrderConfirmation {
            get {
                return GetResourceString("Title_OrderConfirmation");
            }
        }
        public static string Title_Invoice {
            get {
                return GetResourceString("Title_Invoice");
            }
        }
        public static string Title_FlatInvoice {
            get {
                return GetResourceString("Title_FlatInvoice");
            }
        }
        public static string Title_Cancellation {
            get {
                return GetResourceString("Title_Cancellation");
            }
        }
        public static string CancellationReference {
            get {
                return GetResourceString("CancellationReference");
            }
        }
        public static string DraftWatermark {
            get {
                return GetResourceString("DraftWatermark");
            }
        }
        public static string DraftNumber {
            get {
                return GetResourceString("DraftNumber");
            }
        }
        public static string Label_Number_Offer {
            get {
                return GetResourceString("Label_Number_Offer");
            }
        }
        public static string Label_Number_OrderConfirmation {
            get {
                return GetResourceString("Label_Number_OrderConfirmation");
            }
        }
        public static string Label_Number_Invoice {
            get {
                return GetResourceString("Label_Number_Invoice");
            }
        }
        public static string Label_Date {
            get {
                return GetResourceString("Label_Date");
            }
        }
        public static string Label_ServiceDate {
            get {
                return GetResourceString("Label_ServiceDate");
            }
        }
        public static string Label_ServicePeriod {
            get {
                return GetResourceString("Label_ServicePeriod");
            }
        }
        public static string Label_CustomerNumber {
            get {
                return GetResourceString("Label_CustomerNumber");
            }
        }
        public static string Label_ValidUntil {
            get {
                return GetResourceString("Label_ValidUntil");
            }
        }
        public static string Label_Site {
            get {
                return GetResourceString("Label_Site");
            }
        }
        public static string Label_Page {
            get {
                return GetResourceString("Label_Page");
            }
        }
        public static string Label_CustomerVatId {
            get {
                return GetResourceString("Label_CustomerVatId");
            }
        }
        public static string Label_BuyerReference {
            get {
                return GetResourceString("Label_BuyerReference");
            }
        }
        public static string ServiceDateEqualsDate {
            get {
                return GetResourceString("ServiceDateEqualsDate");
            }
        }
        public static string Col_Position {
            get {
                return GetResourceString("Col_Position");
            }
        }
        public static string Col_Description {
            get {
                return GetResourceString("Col_Description");
            }
        }
        public static string Col_Quantity {
            get {
                return GetResourceString("Col_Quantity");
            }
        }
        public static string Col_Unit {
            get {
                return GetResourceString("Col_Unit");
            }
        }
        public static string Col_UnitPrice {
            get {
                return GetResourceString("Col_UnitPrice");
            }
        }
        public static string Col_Vat {
            get {
                return GetResourceString("Col_Vat");
            }
        }
        public static string Col_Total {
            get {
                return GetResourceString("Col_Total");
            }
        }
        public static string Line_Optional {
            get {
                return GetResourceString("Line_Optional");
            }
        }
        public static string Line_Alternative {
            get {
                return GetResourceString("Line_Alternative");
            }
        }
        public static string Line_Discount {
            get {
                return GetResourceString("Line_Discount");
            }
        }
        public static string Line_LumpSumLabor {
            get {
                return GetResourceString("Line_LumpSumLabor");
            }
        }
        public static string Subtotal_Group {
            get {
                return GetResourceString("Subtotal_Group");
            }
        }
        public static string CarryOver {
            get {
                return GetResourceString("CarryOver");
            }
        }
        public static string CarryOverFromPage {
            get {
                return GetResourceString("CarryOverFromPage");
            }
        }
        public static string Total_Net {
            get {
                return GetResourceString("Total_Net");
            }
        }
        public static string Total_DocumentDiscount {
            get {
                return GetResourceString("Total_DocumentDiscount");
            }
        }
        public static string Total_NetAfterDiscount {
            get {
                return GetResourceString("Total_NetAfterDiscount");
            }
        }
        public static string Total_Vat {
            get {
                return GetResourceString("Total_Vat");
            }
        }
        public static string Total_Gross {
            get {
                return GetResourceString("Total_Gross");
            }
        }
        public static string Total_Amount {
            get {
                return GetResourceString("Total_Amount");
            }
        }
        public static string Total_Optional {
            get {
                return GetResourceString("Total_Optional");
            }
        }
        public static string Notice_Kleinunternehmer {
            get {
                return GetResourceString("Notice_Kleinunternehmer");
            }
        }
        public static string Notice_ReverseCharge {
            get {
                return GetResourceString("Notice_ReverseCharge");
            }
        }
        public static string Notice_TaxFree {
            get {
                return GetResourceString("Notice_TaxFree");
            }
        }
        public static string Notice_LaborCosts35a {
            get {
                return GetResourceString("Notice_LaborCosts35a");
            }
        }
        public static string Notice_LaborCosts35aRemainder {
            get {
                return GetResourceString("Notice_LaborCosts35aRemainder");
            }
        }
        public static string Notice_LaborCosts35aKleinunternehmer {
            get {
                return GetResourceString("Notice_LaborCosts35aKleinunternehmer");
            }
        }
        public static string Notice_CashlessPayment35a {
            get {
                return GetResourceString("Notice_CashlessPayment35a");
            }
        }
        public static string Notice_Retention {
            get {
                return GetResourceString("Notice_Retention");
            }
        }
        public static string Notice_ExemptionCertificate {
            get {
                return GetResourceString("Notice_ExemptionCertificate");
            }
        }
        public static string Notice_ExemptionCertificateNoDate {
            get {
                return GetResourceString("Notice_ExemptionCertificateNoDate");
            }
        }
        public static string Notice_CashDiscount {
            get {
                return GetResourceString("Notice_CashDiscount");
            }
        }
        public static string Notice_PaymentTerm {
            get {
                return GetResourceString("Notice_PaymentTerm");
            }
        }
        public static string Notice_PaymentImmediately {
            get {
                return GetResourceString("Notice_PaymentImmediately");
            }
        }
        public static string Notice_Cancellation {
            get {
                return GetResourceString("Notice_Cancellation");
            }
        }
        public static string Notice_GiroCode {
            get {
                return GetResourceString("Notice_GiroCode");
            }
        }
        public static string Greeting_Female {
            get {
                return GetResourceString("Greeting_Female");
            }
        }
        public static string Greeting_Male {
            get {
                return GetResourceString("Greeting_Male");
            }
        }
        public static string Greeting_Family {
            get {
                return GetResourceString("Greeting_Family");
            }
        }
        public static string Greeting_Generic {
            get {
                return GetResourceString("Greeting_Generic");
            }
        }
        public static string Salutation_Female {
            get {
                return GetResourceString("Salutation_Female");
            }
        }
        public static string Salutation_Male {
            get {
                return GetResourceString("Salutation_Male");
            }
        }
        public static string Salutation_Family {
            get {
                return GetResourceString("Salutation_Family");
            }
        }
        public static string Footer_TaxNumber {
            get {
                return GetResourceString("Footer_TaxNumber");
            }
        }
        public static string Footer_VatId {
            get {
                return GetResourceString("Footer_VatId");
            }
        }
        public static string Footer_Owner {
            get {
                return GetResourceString("Footer_Owner");
            }
        }
        public static string Footer_Iban {
            get {
                return GetResourceString("Footer_Iban");
            }
        }
        public static string Footer_Bic {
            get {
                return GetResourceString("Footer_Bic");
            }
        }
        public static string Footer_Phone {
            get {
                return GetResourceString("Footer_Phone");
            }
        }
        public static string Title_ProgressInvoice {
            get {
                return GetResourceString("Title_ProgressInvoice");
            }
        }
        public static string Title_PartialInvoice {
            get {
                return GetResourceString("Title_PartialInvoice");
            }
        }
        public static string Title_FinalInvoice {
            get {
                return GetResourceString("Title_FinalInvoice");
            }
        }
        public static string Title_Reminder {
            get {
                return GetResourceString("Title_Reminder");
            }
        }
        public static string Label_Number_Reminder {
            get {
                return GetResourceString("Label_Number_Reminder");
            }
        }
        public static string Progress_LineText {
            get {
                return GetResourceString("Progress_LineText");
            }
        }
        public static string Progress_LineTextRate {
            get {
                return GetResourceString("Progress_LineTextRate");
            }
        }
        public static string Progress_LongTextPercent {
            get {
                return GetResourceString("Progress_LongTextPercent");
            }
        }
        public static string Progress_CumulativeLineText {
            get {
                return GetResourceString("Progress_CumulativeLineText");
            }
        }
        public static string Progress_LongTextAmount {
            get {
                return GetResourceString("Progress_LongTextAmount");
            }
        }
        public static string Final_Total {
            get {
                return GetResourceString("Final_Total");
            }
        }
        public static string Final_DeductionsTitle {
            get {
                return GetResourceString("Final_DeductionsTitle");
            }
        }
        public static string Final_ColInvoice {
            get {
                return GetResourceString("Final_ColInvoice");
            }
        }
        public static string Final_ColDate {
            get {
                return GetResourceString("Final_ColDate");
            }
        }
        public static string Final_ColNet {
            get {
                return GetResourceString("Final_ColNet");
            }
        }
        public static string Final_ColTax {
            get {
                return GetResourceString("Final_ColTax");
            }
        }
        public static string Final_ColGross {
            get {
                return GetResourceString("Final_ColGross");
            }
        }
        public static string Final_DeductionsSum {
            get {
                return GetResourceString("Final_DeductionsSum");
            }
        }
        public static string Final_Remaining {
            get {
                return GetResourceString("Final_Remaining");
            }
        }
        public static string Final_RemainingNet {
            get {
                return GetResourceString("Final_RemainingNet");
            }
        }
        public static string Final_RemainingTax {
            get {
                return GetResourceString("Final_RemainingTax");
            }
        }
        public static string Dunning_Level0 {
            get {
                return GetResourceString("Dunning_Level0");
            }
        }
        public static string Dunning_Level1 {
            get {
                return GetResourceString("Dunning_Level1");
            }
        }
        public static string Dunning_Level2 {
            get {
                return GetResourceString("Dunning_Level2");
            }
        }
        public static string Reference_Order {
            get {
                return GetResourceString("Reference_Order");
            }
        }
        public static string Reminder_Reference {
            get {
                return GetResourceString("Reminder_Reference");
            }
        }
        public static string Reminder_InvoiceLine {
            get {
                return GetResourceString("Reminder_InvoiceLine");
            }
        }
        public static string Reminder_PaidSoFar {
            get {
                return GetResourceString("Reminder_PaidSoFar");
            }
        }
        public static string Reminder_Fee {
            get {
                return GetResourceString("Reminder_Fee");
            }
        }
        public static string Reminder_Interest {
            get {
                return GetResourceString("Reminder_Interest");
            }
        }
        public static string Reminder_FlatFee {
            get {
                return GetResourceString("Reminder_FlatFee");
            }
        }
        public static string Reminder_Total {
            get {
                return GetResourceString("Reminder_Total");
            }
        }
        public static string Reminder_PaymentTerm {
            get {
                return GetResourceString("Reminder_PaymentTerm");
            }
        }
        public static string Reminder_IgnoreIfPaid {
            get {
                return GetResourceString("Reminder_IgnoreIfPaid");
            }
        }
        public static string Notice_ProgressInvoice {
            get {
                return GetResourceString("Notice_ProgressInvoice");
            }
        }
        public static string Report_OpenItems_Title {
            get {
                return GetResourceString("Report_OpenItems_Title");
            }
        }
        public static string Report_OpenItems_Sheet {
            get {
                return GetResourceString("Report_OpenItems_Sheet");
            }
        }
        public static string Report_AsOf {
            get {
                return GetResourceString("Report_AsOf");
            }
        }
        public static string Report_Col_Number {
            get {
                return GetResourceString("Report_Col_Number");
            }
        }
        public static string Report_Col_Customer {
            get {
                return GetResourceString("Report_Col_Customer");
            }
        }
        public static string Report_Col_Date {
            get {
                return GetResourceString("Report_Col_Date");
            }
        }
        public static string Report_Col_Due {
            get {
                return GetResourceString("Report_Col_Due");
            }
        }
        public static string Report_Col_Gross {
            get {
                return GetResourceString("Report_Col_Gross");
            }
        }
        public static string Report_Col_Paid {
            get {
                return GetResourceString("Report_Col_Paid");
            }
        }
        public static string Report_Col_Open {
            get {
                return GetResourceString("Report_Col_Open");
            }
        }
        public static string Report_Col_DaysOverdue {
            get {
                return GetResourceString("Report_Col_DaysOverdue");
            }
        }
        public static string Report_Col_Reminder {
            get {
                return GetResourceString("Report_Col_Reminder");
            }
        }
        public static string Report_Total {
            get {
                return GetResourceString("Report_Total");
            }
        }
        public static string Reminder_Regards {
            get {
                return GetResourceString("Reminder_Regards");
            }
        }
        public static string Month_NoCategory {
            get {
                return GetResourceString("Month_NoCategory");
            }
        }
        public static string Month_Revenue_Rate {
            get {
                return GetResourceString("Month_Revenue_Rate");
            }
        }
        public static string Month_Revenue_Kleinunternehmer {
            get {
                return GetResourceString("Month_Revenue_Kleinunternehmer");
            }
        }
        public static string Month_Revenue_ReverseCharge {
            get {
                return GetResourceString("Month_Revenue_ReverseCharge");
            }
        }
        public static string Month_Revenue_TaxFree {
            get {
                return GetResourceString("Month_Revenue_TaxFree");
            }
        }
        public static string Month_TaxCase_Standard {
            get {
                return GetResourceString("Month_TaxCase_Standard");
            }
        }
        public static string Month_Title {
            get {
                return GetResourceString("Month_Title");
            }
        }
        public static string Month_Disclaimer {
            get {
                return GetResourceString("Month_Disclaimer");
            }
        }
        public static string Month_Section_Revenue {
            get {
                return GetResourceString("Month_Section_Revenue");
            }
        }
        public static string Month_Section_Expenses {
            get {
                return GetResourceString("Month_Section_Expenses");
            }
        }
        public static string Month_Section_OpenItems {
            get {
                return GetResourceString("Month_Section_OpenItems");
            }
        }
        public static string Month_Section_Invoices {
            get {
                return GetResourceString("Month_Section_Invoices");
            }
        }
        public static string Month_Section_Receipts {
            get {
                return GetResourceString("Month_Section_Receipts");
            }
        }
        public static string Month_Section_Late {
            get {
                return GetResourceString("Month_Section_Late");
            }
        }
        public static string Month_ReverseChargeNote {
            get {
                return GetResourceString("Month_ReverseChargeNote");
            }
        }
        public static string Month_None {
            get {
                return GetResourceString("Month_None");
            }
        }
        public static string Month_Total {
            get {
                return GetResourceString("Month_Total");
            }
        }
        public static string Month_Col_Type {
            get {
                return GetResourceString("Month_Col_Type");
            }
        }
        public static string Month_Col_Category {
            get {
                return GetResourceString("Month_Col_Category");
            }
        }
        public static string Month_Col_Net {
            get {
                return GetResourceString("Month_Col_Net");
            }
        }
        public static string Month_Col_Tax {
            get {
                return GetResourceString("Month_Col_Tax");
            }
        }
        public static string Month_Col_InputTax {
            get {
                return GetResourceString("Month_Col_InputTax");
            }
        }
        public static string Month_Col_Gross {
            get {
                return GetResourceString("Month_Col_Gross");
            }
        }
        public static string Month_Col_Supplier {
            get {
                return GetResourceString("Month_Col_Supplier");
            }
        }
        public static string Month_Col_ReceiptNumber {
            get {
                return GetResourceString("Month_Col_ReceiptNumber");
            }
        }
        public static string Month_Col_Account {
            get {
                return GetResourceString("Month_Col_Account");
            }
        }
        public static string Month_Col_Net19 {
            get {
                return GetResourceString("Month_Col_Net19");
            }
        }
        public static string Month_Col_Tax19 {
            get {
                return GetResourceString("Month_Col_Tax19");
            }
        }
        public static string Month_Col_InputTax19 {
            get {
                return GetResourceString("Month_Col_InputTax19");
            }
        }
        public static string Month_Col_Net7 {
            get {
                return GetResourceString("Month_Col_Net7");
            }
        }
        public static string Month_Col_Tax7 {
            get {
                return GetResourceString("Month_Col_Tax7");
            }
        }
        public static string Month_Col_InputTax7 {
            get {
                return GetResourceString("Month_Col_InputTax7");
            }
        }
        public static string Month_Col_NetWithoutTax {
            get {
                return GetResourceString("Month_Col_NetWithoutTax");
            }
        }
        public static string Month_Col_TaxCase {
            get {
                return GetResourceString("Month_Col_TaxCase");
            }
        }
        public static string Month_Col_PaidOn {
            get {
                return GetResourceString("Month_Col_PaidOn");
            }
        }
        public static string Month_Col_File {
            get {
                return GetResourceString("Month_Col_File");
            }
        }
        public static string Month_Col_Late {
            get {
                return GetResourceString("Month_Col_Late");
            }
        }
        public static string Month_Yes {
            get {
                return GetResourceString("Month_Yes");
            }
        }
        public static string Month_Sheet_Outgoing {
            get {
                return GetResourceString("Month_Sheet_Outgoing");
            }
        }
        public static string Month_Sheet_Incoming {
            get {
                return GetResourceString("Month_Sheet_Incoming");
            }
        }
        public static string Month_Book_Title {
            get {
                return GetResourceString("Month_Book_Title");
            }
        }
        public static string Datev_BatchOutgoing {
            get {
                return GetResourceString("Datev_BatchOutgoing");
            }
        }
        public static string Datev_BatchIncoming {
            get {
                return GetResourceString("Datev_BatchIncoming");
            }
        }
        public static string Report_Title {
            get {
                return GetResourceString("Report_Title");
            }
        }
        public static string Report_RevenueByMonth {
            get {
                return GetResourceString("Report_RevenueByMonth");
            }
        }
        public static string Report_TopCustomers {
            get {
                return GetResourceString("Report_TopCustomers");
            }
        }
        public static string Report_IncomeExpenses {
            get {
                return GetResourceString("Report_IncomeExpenses");
            }
        }
        public static string Report_IncomeExpensesNote {
            get {
                return GetResourceString("Report_IncomeExpensesNote");
            }
        }
        public static string Report_Income {
            get {
                return GetResourceString("Report_Income");
            }
        }
        public static string Report_Expenses {
            get {
                return GetResourceString("Report_Expenses");
            }
        }
        public static string Report_Difference {
            get {
                return GetResourceString("Report_Difference");
            }
        }
        public static string Report_Col_Month {
            get {
                return GetResourceString("Report_Col_Month");
            }
        }
        public static string Report_Col_Share {
            get {
                return GetResourceString("Report_Col_Share");
            }
        }
        public static string Datev_BatchPayments {
            get {
                return GetResourceString("Datev_BatchPayments");
            }
        }
        public static string Report_TopCustomersSheet {
            get {
                return GetResourceString("Report_TopCustomersSheet");
            }
        }
        public static string CorrectionReference {
            get {
                return GetResourceString("CorrectionReference");
            }
        }
        public static string AppointmentInvoice_Report {
            get {
                return GetResourceString("AppointmentInvoice_Report");
            }
        }
        public static string AppointmentInvoice_Labor {
            get {
                return GetResourceString("AppointmentInvoice_Labor");
            }
        }
        public static string AppointmentInvoice_Detail {
            get {
                return GetResourceString("AppointmentInvoice_Detail");
            }
        }
        public static string AppointmentInvoice_AllDay {
            get {
                return GetResourceString("AppointmentInvoice_AllDay");
            }
        }
        public static string Aufmass_Title {
            get {
                return GetResourceString("Aufmass_Title");
            }
        }
        public static string Aufmass_Deduct {
            get {
                return GetResourceString("Aufmass_Deduct");
            }
        }
        public static string Aufmass_Sum {
            get {
                return GetResourceString("Aufmass_Sum");
            }
        }
    }
}
