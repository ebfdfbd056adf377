namespace App.EInvoice.Resources
{
    /// <summary>
    ///   Binds to EInvoiceTexts.resources (DLL) automatically.
    /// </summary>
    internal static class EInvoiceTexts
    {
        private static global::System.Resources.ResourceManager s_resourceManager;
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get 
            {
                return s_resourceManager ?? (s_resourceManager = new global::System.Resources.ResourceManager(typeof(EInvoiceTexts))); 
            }
        }
        
        /// <summary>
        ///   Optional: Allow caller to set a specific CultureInfo (defaults to CurrentUICulture)
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>
        /// Synchronous lookup method; returns the default value when the key is not found.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [return: global::System.Diagnostics.CodeAnalysis.NotNullIfNotNull("defaultValue")]
        internal static string GetResourceString(string resourceKey, string? defaultValue = null)
        {
            return ResourceManager.GetString(resourceKey, Culture) ?? defaultValue!;
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Check_IbanMissing
        {
            get
            {
                return GetResourceString("Check_IbanMissing");
            }
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Check_BuyerReferenceMissing
        {
            get
            {
                return GetResourceString("Check_BuyerReferenceMissing");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Check_SellerEmailMissing
        {
            get
            {
                return GetResourceString("Check_SellerEmailMissing");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Check_SellerPhoneMissing
        {
            get
            {
                return GetResourceString("Check_SellerPhoneMissing");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Check_BuyerAddressMissing
        {
            get
            {
                return GetResourceString("Check_BuyerAddressMissing");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Check_BuyerVatIdMissing
        {
            get
            {
                return GetResourceString("Check_BuyerVatIdMissing");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Check_SellerVatIdMissing
        {
            get
            {
                return GetResourceString("Check_SellerVatIdMissing");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Check_NotAnInvoice
        {
            get
            {
                return GetResourceString("Check_NotAnInvoice");
            }
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Exemption_Kleinunternehmer
        {
            get
            {
                return GetResourceString("Exemption_Kleinunternehmer");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Exemption_ReverseCharge
        {
            get
            {
                return GetResourceString("Exemption_ReverseCharge");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Exemption_TaxFree
        {
            get
            {
                return GetResourceString("Exemption_TaxFree");
            }
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string PaymentMeans_Transfer
        {
            get
            {
                return GetResourceString("PaymentMeans_Transfer");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Allowance_Discount
        {
            get
            {
                return GetResourceString("Allowance_Discount");
            }
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Read_NoEInvoice
        {
            get
            {
                return GetResourceString("Read_NoEInvoice");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Read_Unreadable
        {
            get
            {
                return GetResourceString("Read_Unreadable");
            }
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Format_XRechnung
        {
            get
            {
                return GetResourceString("Format_XRechnung");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Format_XRechnungUbl
        {
            get
            {
                return GetResourceString("Format_XRechnungUbl");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Format_Zugferd
        {
            get
            {
                return GetResourceString("Format_Zugferd");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Format_Ubl
        {
            get
            {
                return GetResourceString("Format_Ubl");
            }
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Type_Invoice
        {
            get
            {
                return GetResourceString("Type_Invoice");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Type_Correction
        {
            get
            {
                return GetResourceString("Type_Correction");
            }
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Type_CreditNote
        {
            get
            {
                return GetResourceString("Type_CreditNote");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Type_PartialInvoice
        {
            get
            {
                return GetResourceString("Type_PartialInvoice");
            }
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Type_PrepaymentInvoice
        {
            get
            {
                return GetResourceString("Type_PrepaymentInvoice");
            }
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Type_SelfBilledInvoice
        {
            get
            {
                return GetResourceString("Type_SelfBilledInvoice");
            }
        }
        
        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Type_PartialConstructionInvoice
        {
            get
            {
                return GetResourceString("Type_PartialConstructionInvoice");
            }
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Type_PartialFinalConstructionInvoice
        {
            get
            {
                return GetResourceString("Type_PartialFinalConstructionInvoice");
            }
        }

        /// <summary>
        ///   Property: Look up a localized string.
        /// </summary>
        public static string Type_Other
        {
            get
            {
                return GetResourceString("Type_Other");
            }
        }
    }
}
