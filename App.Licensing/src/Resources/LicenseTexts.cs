namespace App.Licensing.Resources {
    
    
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde automatisch von der StronglyTypedResourceBuilder-
    // Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public static class LicenseTexts {
        
        /// <summary>
        /// Created lazily on first access.
        /// </summary>
        private static global::System.Resources.ResourceManager s_resourceManager;
        
        /// <summary>
        ///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // ??= is not synchronised, so concurrent first calls may each build a manager and
                // the last write is kept. The typeof base name must match the embedded resource
                // name.
                return (s_resourceManager ??= new global::System.Resources.ResourceManager(typeof(LicenseTexts)));
            }
        }

        /// <summary>
        /// Overrides the current thread's CurrentUICulture property for all
        /// resource lookups using this strongly typed resource class.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture { get; set; }

        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        [return: global::System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(defaultValue))]
        internal static string GetResourceString(string resourceKey, string defaultValue = null) {
            // A missing key returns defaultValue. Every property below passes none, so a missing
            // key yields null rather than an exception.
            return ResourceManager.GetString(resourceKey, Culture) ?? defaultValue;
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Trial ähnelt.
        /// </summary>
        public static string Status_Trial => 
            GetResourceString("Status_Trial");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Test ended ähnelt.
        /// </summary>
        public static string Status_TrialOver => 
            GetResourceString("Status_TrialOver");
        
        /// <summary>
        /// Same lookup pattern. The displayed text comes only from the resource file.
        /// </summary>
        public static string Status_Active => 
            GetResourceString("Status_Active");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Expires soon ähnelt.
        /// </summary>
        public static string Status_ExpiresSoon => 
            GetResourceString("Status_ExpiresSoon");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Expired ähnelt.
        /// </summary>
        public static string Status_Expired => 
            GetResourceString("Status_Expired");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Revoked ähnelt.
        /// </summary>
        public static string Status_Revoked => 
            GetResourceString("Status_Revoked");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Offline grace ähnelt.
        /// </summary>
        public static string Status_OfflineGrace => 
            GetResourceString("Status_OfflineGrace");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Go back online ähnelt.
        /// </summary>
        public static string Status_OfflineTooLong => 
            GetResourceString("Status_OfflineTooLong");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Activated ähnelt.
        /// </summary>
        public static string Activated => 
            GetResourceString("Activated");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Deactivated ähnelt.
        /// </summary>
        public static string Deactivated => 
            GetResourceString("Deactivated");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The license key looks wrong ähnelt.
        /// </summary>
        public static string Error_KeyFormat => 
            GetResourceString("Error_KeyFormat");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die That license key does not work. Check the spelling ähnelt.
        /// </summary>
        public static string Error_InvalidKey => 
            GetResourceString("Error_InvalidKey");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die This key is already used on four computers. Deactivate one first ähnelt.
        /// </summary>
        public static string Error_TooManyDevices => 
            GetResourceString("Error_TooManyDevices");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die This key has expired. Updating still works ähnelt.
        /// </summary>
        public static string Error_Expired => 
            GetResourceString("Error_Expired");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die This key is no longer valid. Please contact us ähnelt.
        /// </summary>
        public static string Error_Revoked => 
            GetResourceString("Error_Revoked");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die A moment, please. Try again shortly ähnelt.
        /// </summary>
        public static string Error_RateLimited => 
            GetResourceString("Error_RateLimited");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die No connection right now. Please try again later ähnelt.
        /// </summary>
        public static string Error_Network => 
            GetResourceString("Error_Network");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The licensing server is not available right now ähnelt.
        /// </summary>
        public static string Error_NotConfigured => 
            GetResourceString("Error_NotConfigured");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Enter your license key to continue ähnelt.
        /// </summary>
        public static string Error_NotActivated => 
            GetResourceString("Error_NotActivated");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Enter a license key to activate the app ähnelt.
        /// </summary>
        public static string Error_NoLicense => 
            GetResourceString("Error_NoLicense");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Something went wrong on our side. Please try again ähnelt.
        /// </summary>
        public static string Error_Server => 
            GetResourceString("Error_Server");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Basic ähnelt.
        /// </summary>
        public static string Edition_Basic => 
            GetResourceString("Edition_Basic");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Professional ähnelt.
        /// </summary>
        public static string Edition_Pro => 
            GetResourceString("Edition_Pro");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Included in Professional ähnelt.
        /// </summary>
        public static string Feature_Blocked => 
            GetResourceString("Feature_Blocked");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Projects ähnelt.
        /// </summary>
        public static string Feature_Projects => 
            GetResourceString("Feature_Projects");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Costing &amp; calculation ähnelt.
        /// </summary>
        public static string Feature_Costing => 
            GetResourceString("Feature_Costing");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Billing assistant ähnelt.
        /// </summary>
        public static string Feature_BillingAssistant => 
            GetResourceString("Feature_BillingAssistant");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Advanced reports ähnelt.
        /// </summary>
        public static string Feature_AdvancedReports => 
            GetResourceString("Feature_AdvancedReports");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Bank transaction import ähnelt.
        /// </summary>
        public static string Feature_BankImport => 
            GetResourceString("Feature_BankImport");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Calendar ähnelt.
        /// </summary>
        public static string Feature_Calendar => 
            GetResourceString("Feature_Calendar");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Time tracking ähnelt.
        /// </summary>
        public static string Feature_TimeTracking => 
            GetResourceString("Feature_TimeTracking");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Handwerker customer and supplier import ähnelt.
        /// </summary>
        public static string Feature_TradeImports => 
            GetResourceString("Feature_TradeImports");
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Multiple users ähnelt.
        /// </summary>
        public static string Feature_MultiUser => 
            GetResourceString("Feature_MultiUser");
    }
}
