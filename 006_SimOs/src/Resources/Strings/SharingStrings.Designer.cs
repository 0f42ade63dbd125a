namespace SimOs.Resources.Strings {
    using System.Reflection;
    
    public static class SharingStrings {

        private static global::System.Resources.ResourceManager resourceManager;

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceManager, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.SharingStrings", typeof(SharingStrings).Assembly);
                    resourceManager = temp;
                }
                return resourceManager;
            }
        }

        public static global::System.Globalization.CultureInfo Culture {
            get; set;
        }

        public static string Backup_CopyNameFormat {
            get {
                return ResourceManager.GetString("Backup_CopyNameFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_Failed {
            get {
                return ResourceManager.GetString("Backup_Error_Failed", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_Held {
            get {
                return ResourceManager.GetString("Backup_Error_Held", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_InvalidRequest {
            get {
                return ResourceManager.GetString("Backup_Error_InvalidRequest", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_NotFound {
            get {
                return ResourceManager.GetString("Backup_Error_NotFound", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_PackageFailed {
            get {
                return ResourceManager.GetString("Backup_Error_PackageFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_PasskeyRequired {
            get {
                return ResourceManager.GetString("Backup_Error_PasskeyRequired", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_PreconditionFailed {
            get {
                return ResourceManager.GetString("Backup_Error_PreconditionFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_Quota_CurrentBytes {
            get {
                return ResourceManager.GetString("Backup_Error_Quota_CurrentBytes", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_Quota_Documents {
            get {
                return ResourceManager.GetString("Backup_Error_Quota_Documents", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_Quota_HistoryBytes {
            get {
                return ResourceManager.GetString("Backup_Error_Quota_HistoryBytes", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_Quota_Trash {
            get {
                return ResourceManager.GetString("Backup_Error_Quota_Trash", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_Quota_Unknown {
            get {
                return ResourceManager.GetString("Backup_Error_Quota_Unknown", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_SignedOut {
            get {
                return ResourceManager.GetString("Backup_Error_SignedOut", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_Suspended {
            get {
                return ResourceManager.GetString("Backup_Error_Suspended", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_Tombstoned {
            get {
                return ResourceManager.GetString("Backup_Error_Tombstoned", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_TooLarge {
            get {
                return ResourceManager.GetString("Backup_Error_TooLarge", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_TooManyRequests {
            get {
                return ResourceManager.GetString("Backup_Error_TooManyRequests", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_Trashed {
            get {
                return ResourceManager.GetString("Backup_Error_Trashed", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_Error_Unavailable {
            get {
                return ResourceManager.GetString("Backup_Error_Unavailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_SettingsName {
            get {
                return ResourceManager.GetString("Backup_SettingsName", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_UntitledDashboard {
            get {
                return ResourceManager.GetString("Backup_UntitledDashboard", Culture) ?? string.Empty;
            }
        }
        
        public static string Backup_UntitledLedProfile {
            get {
                return ResourceManager.GetString("Backup_UntitledLedProfile", Culture) ?? string.Empty;
            }
        }
        
        public static string Catalog_Damaged {
            get {
                return ResourceManager.GetString("Catalog_Damaged", Culture) ?? string.Empty;
            }
        }
        
        public static string Catalog_NotFound {
            get {
                return ResourceManager.GetString("Catalog_NotFound", Culture) ?? string.Empty;
            }
        }
        
        public static string Catalog_ProfileNotRules {
            get {
                return ResourceManager.GetString("Catalog_ProfileNotRules", Culture) ?? string.Empty;
            }
        }
        
        public static string Catalog_RulesAddedFormat {
            get {
                return ResourceManager.GetString("Catalog_RulesAddedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Catalog_RulesAddedFormat_One {
            get {
                return ResourceManager.GetString("Catalog_RulesAddedFormat_One", Culture) ?? string.Empty;
            }
        }
        
        public static string Catalog_SafeMode {
            get {
                return ResourceManager.GetString("Catalog_SafeMode", Culture) ?? string.Empty;
            }
        }
        
        public static string Catalog_TooLarge {
            get {
                return ResourceManager.GetString("Catalog_TooLarge", Culture) ?? string.Empty;
            }
        }
        
        public static string Catalog_Unavailable {
            get {
                return ResourceManager.GetString("Catalog_Unavailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Export_ChangesIntro {
            get {
                return ResourceManager.GetString("Dashboard_Export_ChangesIntro", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Export_ImageMissingFormat {
            get {
                return ResourceManager.GetString("Dashboard_Export_ImageMissingFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Export_ImageRemoteFormat {
            get {
                return ResourceManager.GetString("Dashboard_Export_ImageRemoteFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Export_ImageTooLargeFormat {
            get {
                return ResourceManager.GetString("Dashboard_Export_ImageTooLargeFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Export_ImageUnsupportedFormat {
            get {
                return ResourceManager.GetString("Dashboard_Export_ImageUnsupportedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Export_Primary {
            get {
                return ResourceManager.GetString("Dashboard_Export_Primary", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Export_Title {
            get {
                return ResourceManager.GetString("Dashboard_Export_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Export_TooComplex {
            get {
                return ResourceManager.GetString("Dashboard_Export_TooComplex", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Export_TooLarge {
            get {
                return ResourceManager.GetString("Dashboard_Export_TooLarge", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_FileFilter_Label {
            get {
                return ResourceManager.GetString("Dashboard_FileFilter_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Import_CopyName_Taken {
            get {
                return ResourceManager.GetString("Dashboard_Import_CopyName_Taken", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Import_DetailFormat {
            get {
                return ResourceManager.GetString("Dashboard_Import_DetailFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Import_ExistsBuiltInFormat {
            get {
                return ResourceManager.GetString("Dashboard_Import_ExistsBuiltInFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Import_ExistsFormat {
            get {
                return ResourceManager.GetString("Dashboard_Import_ExistsFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Import_PreviewName {
            get {
                return ResourceManager.GetString("Dashboard_Import_PreviewName", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Import_PreviewUnavailable {
            get {
                return ResourceManager.GetString("Dashboard_Import_PreviewUnavailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Import_Title {
            get {
                return ResourceManager.GetString("Dashboard_Import_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Menu_Export {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Export", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Menu_Import {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Import", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Menu_Tooltip {
            get {
                return ResourceManager.GetString("Dashboard_Menu_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Refusal_DependsOnAnother {
            get {
                return ResourceManager.GetString("Dashboard_Refusal_DependsOnAnother", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Refusal_MissingCapabilityFormat {
            get {
                return ResourceManager.GetString("Dashboard_Refusal_MissingCapabilityFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Refusal_MissingCapabilityVersionFormat {
            get {
                return ResourceManager.GetString("Dashboard_Refusal_MissingCapabilityVersionFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Refusal_NotAPackage {
            get {
                return ResourceManager.GetString("Dashboard_Refusal_NotAPackage", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Refusal_RemoteReference {
            get {
                return ResourceManager.GetString("Dashboard_Refusal_RemoteReference", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Refusal_TooComplex {
            get {
                return ResourceManager.GetString("Dashboard_Refusal_TooComplex", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Refusal_TooLarge {
            get {
                return ResourceManager.GetString("Dashboard_Refusal_TooLarge", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Refusal_UnsupportedImage {
            get {
                return ResourceManager.GetString("Dashboard_Refusal_UnsupportedImage", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Refusal_WrongKind_LedProfile {
            get {
                return ResourceManager.GetString("Dashboard_Refusal_WrongKind_LedProfile", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Refusal_WrongKind_LedRules {
            get {
                return ResourceManager.GetString("Dashboard_Refusal_WrongKind_LedRules", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Resize_Clip {
            get {
                return ResourceManager.GetString("Dashboard_Resize_Clip", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Resize_Fit {
            get {
                return ResourceManager.GetString("Dashboard_Resize_Fit", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Resize_Stretch {
            get {
                return ResourceManager.GetString("Dashboard_Resize_Stretch", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_SafeMode_Refused {
            get {
                return ResourceManager.GetString("Dashboard_SafeMode_Refused", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Snackbar_ExportFailed {
            get {
                return ResourceManager.GetString("Dashboard_Snackbar_ExportFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Snackbar_SaveFailed {
            get {
                return ResourceManager.GetString("Dashboard_Snackbar_SaveFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Warning_FontFormat {
            get {
                return ResourceManager.GetString("Dashboard_Warning_FontFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Warning_GlyphFontFormat {
            get {
                return ResourceManager.GetString("Dashboard_Warning_GlyphFontFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Warning_ImageLeftOutFormat {
            get {
                return ResourceManager.GetString("Dashboard_Warning_ImageLeftOutFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Withheld_EnableFailed {
            get {
                return ResourceManager.GetString("Dashboard_Withheld_EnableFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Withheld_Message {
            get {
                return ResourceManager.GetString("Dashboard_Withheld_Message", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Withheld_OpenSettings {
            get {
                return ResourceManager.GetString("Dashboard_Withheld_OpenSettings", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Withheld_ShowAnyway {
            get {
                return ResourceManager.GetString("Dashboard_Withheld_ShowAnyway", Culture) ?? string.Empty;
            }
        }
        
        public static string Dashboard_Withheld_Title {
            get {
                return ResourceManager.GetString("Dashboard_Withheld_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ExportLedProfile_Primary {
            get {
                return ResourceManager.GetString("Dialog_ExportLedProfile_Primary", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ExportLedProfile_ProfileLabel {
            get {
                return ResourceManager.GetString("Dialog_ExportLedProfile_ProfileLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ExportLedProfile_Title {
            get {
                return ResourceManager.GetString("Dialog_ExportLedProfile_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ExportUnsaved_Discard {
            get {
                return ResourceManager.GetString("Dialog_ExportUnsaved_Discard", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ExportUnsaved_MessageFormat {
            get {
                return ResourceManager.GetString("Dialog_ExportUnsaved_MessageFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ExportUnsaved_SafeModeMessageFormat {
            get {
                return ResourceManager.GetString("Dialog_ExportUnsaved_SafeModeMessageFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ExportUnsaved_Save {
            get {
                return ResourceManager.GetString("Dialog_ExportUnsaved_Save", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ImportLedProfile_ForWheelFormat {
            get {
                return ResourceManager.GetString("Dialog_ImportLedProfile_ForWheelFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ImportLedProfile_Title {
            get {
                return ResourceManager.GetString("Dialog_ImportLedProfile_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_Import_AsCopy {
            get {
                return ResourceManager.GetString("Dialog_Import_AsCopy", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_Import_CopyName_Empty {
            get {
                return ResourceManager.GetString("Dialog_Import_CopyName_Empty", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_Import_CopyName_Label {
            get {
                return ResourceManager.GetString("Dialog_Import_CopyName_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_Import_CopyName_Taken {
            get {
                return ResourceManager.GetString("Dialog_Import_CopyName_Taken", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_Import_ExistsFormat {
            get {
                return ResourceManager.GetString("Dialog_Import_ExistsFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_Import_ExistsOtherWheelFormat {
            get {
                return ResourceManager.GetString("Dialog_Import_ExistsOtherWheelFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_Import_NameWithIdFormat {
            get {
                return ResourceManager.GetString("Dialog_Import_NameWithIdFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_Import_Overwrite {
            get {
                return ResourceManager.GetString("Dialog_Import_Overwrite", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_Import_Primary {
            get {
                return ResourceManager.GetString("Dialog_Import_Primary", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_InsertLedRules_CountFormat {
            get {
                return ResourceManager.GetString("Dialog_InsertLedRules_CountFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_InsertLedRules_MadeForFormat {
            get {
                return ResourceManager.GetString("Dialog_InsertLedRules_MadeForFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_InsertLedRules_Primary {
            get {
                return ResourceManager.GetString("Dialog_InsertLedRules_Primary", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_InsertLedRules_TargetLabel {
            get {
                return ResourceManager.GetString("Dialog_InsertLedRules_TargetLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_InsertLedRules_Title {
            get {
                return ResourceManager.GetString("Dialog_InsertLedRules_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_LedProfileFileFilter_Label {
            get {
                return ResourceManager.GetString("Dialog_LedProfileFileFilter_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_LedRulesFileFilter_Label {
            get {
                return ResourceManager.GetString("Dialog_LedRulesFileFilter_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_OpenSharedFile_Title {
            get {
                return ResourceManager.GetString("Dialog_OpenSharedFile_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ShareColorway_ProfileLabel {
            get {
                return ResourceManager.GetString("Dialog_ShareColorway_ProfileLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ShareColorway_Title {
            get {
                return ResourceManager.GetString("Dialog_ShareColorway_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ShareLedRules_NameLabel {
            get {
                return ResourceManager.GetString("Dialog_ShareLedRules_NameLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ShareLedRules_NoneChosen {
            get {
                return ResourceManager.GetString("Dialog_ShareLedRules_NoneChosen", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ShareLedRules_Primary {
            get {
                return ResourceManager.GetString("Dialog_ShareLedRules_Primary", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ShareLedRules_RulesLabel {
            get {
                return ResourceManager.GetString("Dialog_ShareLedRules_RulesLabel", Culture) ?? string.Empty;
            }
        }
        
        public static string Dialog_ShareLedRules_Title {
            get {
                return ResourceManager.GetString("Dialog_ShareLedRules_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Category_Dashboards {
            get {
                return ResourceManager.GetString("Library_Category_Dashboards", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Category_LedProfiles {
            get {
                return ResourceManager.GetString("Library_Category_LedProfiles", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Category_LedRuleSets {
            get {
                return ResourceManager.GetString("Library_Category_LedRuleSets", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Chip_All {
            get {
                return ResourceManager.GetString("Library_Chip_All", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_ClashRule_KeepBoth {
            get {
                return ResourceManager.GetString("Library_ClashRule_KeepBoth", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_ClashRule_Label {
            get {
                return ResourceManager.GetString("Library_ClashRule_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_ClashRule_Replace {
            get {
                return ResourceManager.GetString("Library_ClashRule_Replace", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_ClashRule_Skip {
            get {
                return ResourceManager.GetString("Library_ClashRule_Skip", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Details_HandleFormat {
            get {
                return ResourceManager.GetString("Library_Details_HandleFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Details_Publish {
            get {
                return ResourceManager.GetString("Library_Details_Publish", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Details_ShowFile {
            get {
                return ResourceManager.GetString("Library_Details_ShowFile", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Details_UpdateAvailable {
            get {
                return ResourceManager.GetString("Library_Details_UpdateAvailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Dialog_ExportFolder_Title {
            get {
                return ResourceManager.GetString("Library_Dialog_ExportFolder_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Dialog_FileFilter_Label {
            get {
                return ResourceManager.GetString("Library_Dialog_FileFilter_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Dialog_ImportFiles_Title {
            get {
                return ResourceManager.GetString("Library_Dialog_ImportFiles_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Dialog_ImportFolder_Title {
            get {
                return ResourceManager.GetString("Library_Dialog_ImportFolder_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Empty_Description {
            get {
                return ResourceManager.GetString("Library_Empty_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Empty_Title {
            get {
                return ResourceManager.GetString("Library_Empty_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_ExportFormat {
            get {
                return ResourceManager.GetString("Library_ExportFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_ExportSummaryFormat {
            get {
                return ResourceManager.GetString("Library_ExportSummaryFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Export_Failed {
            get {
                return ResourceManager.GetString("Library_Export_Failed", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Export_LicenseBlocked {
            get {
                return ResourceManager.GetString("Library_Export_LicenseBlocked", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Group_AllWheels {
            get {
                return ResourceManager.GetString("Library_Group_AllWheels", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Group_Dashboards {
            get {
                return ResourceManager.GetString("Library_Group_Dashboards", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_ImportEmpty_Description {
            get {
                return ResourceManager.GetString("Library_ImportEmpty_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_ImportFiles {
            get {
                return ResourceManager.GetString("Library_ImportFiles", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_ImportFolder {
            get {
                return ResourceManager.GetString("Library_ImportFolder", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_ImportFormat {
            get {
                return ResourceManager.GetString("Library_ImportFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_ImportSummaryFormat {
            get {
                return ResourceManager.GetString("Library_ImportSummaryFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Import_AlreadyHave {
            get {
                return ResourceManager.GetString("Library_Import_AlreadyHave", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Import_Changed {
            get {
                return ResourceManager.GetString("Library_Import_Changed", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Import_ChooseProfile {
            get {
                return ResourceManager.GetString("Library_Import_ChooseProfile", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Import_Failed {
            get {
                return ResourceManager.GetString("Library_Import_Failed", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Import_Skipped {
            get {
                return ResourceManager.GetString("Library_Import_Skipped", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Import_UnsavedEdits {
            get {
                return ResourceManager.GetString("Library_Import_UnsavedEdits", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Menu_BulkExport {
            get {
                return ResourceManager.GetString("Library_Menu_BulkExport", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Menu_BulkImport {
            get {
                return ResourceManager.GetString("Library_Menu_BulkImport", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_RuleSet_UnsavedEditsFormat {
            get {
                return ResourceManager.GetString("Library_RuleSet_UnsavedEditsFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_SafeMode_Refused {
            get {
                return ResourceManager.GetString("Library_SafeMode_Refused", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Search_Placeholder {
            get {
                return ResourceManager.GetString("Library_Search_Placeholder", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_SelectedFormat {
            get {
                return ResourceManager.GetString("Library_SelectedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Source_Catalog {
            get {
                return ResourceManager.GetString("Library_Source_Catalog", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Source_Imported {
            get {
                return ResourceManager.GetString("Library_Source_Imported", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Source_Own {
            get {
                return ResourceManager.GetString("Library_Source_Own", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Status_CannotExport {
            get {
                return ResourceManager.GetString("Library_Status_CannotExport", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Status_CannotImport {
            get {
                return ResourceManager.GetString("Library_Status_CannotImport", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Status_ChooseProfile {
            get {
                return ResourceManager.GetString("Library_Status_ChooseProfile", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Status_Have {
            get {
                return ResourceManager.GetString("Library_Status_Have", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Status_New {
            get {
                return ResourceManager.GetString("Library_Status_New", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Status_NoProfile {
            get {
                return ResourceManager.GetString("Library_Status_NoProfile", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Status_Replaces {
            get {
                return ResourceManager.GetString("Library_Status_Replaces", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Status_TooLarge {
            get {
                return ResourceManager.GetString("Library_Status_TooLarge", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Status_Update {
            get {
                return ResourceManager.GetString("Library_Status_Update", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_SummaryLineFormat {
            get {
                return ResourceManager.GetString("Library_SummaryLineFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Tab_Catalog {
            get {
                return ResourceManager.GetString("Library_Tab_Catalog", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Tab_MyItems {
            get {
                return ResourceManager.GetString("Library_Tab_MyItems", Culture) ?? string.Empty;
            }
        }
        
        public static string Library_Tabs_Name {
            get {
                return ResourceManager.GetString("Library_Tabs_Name", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_BasedOn_Format {
            get {
                return ResourceManager.GetString("Publish_BasedOn_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Description_Label {
            get {
                return ResourceManager.GetString("Publish_Description_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Dialog_ChooseRules_Title {
            get {
                return ResourceManager.GetString("Publish_Dialog_ChooseRules_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Dialog_Primary {
            get {
                return ResourceManager.GetString("Publish_Dialog_Primary", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Dialog_PublishUnsaved_Discard {
            get {
                return ResourceManager.GetString("Publish_Dialog_PublishUnsaved_Discard", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Dialog_PublishUnsaved_MessageFormat {
            get {
                return ResourceManager.GetString("Publish_Dialog_PublishUnsaved_MessageFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Dialog_PublishUnsaved_SafeModeMessageFormat {
            get {
                return ResourceManager.GetString("Publish_Dialog_PublishUnsaved_SafeModeMessageFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Dialog_PublishUnsaved_Save {
            get {
                return ResourceManager.GetString("Publish_Dialog_PublishUnsaved_Save", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Dialog_SignIn {
            get {
                return ResourceManager.GetString("Publish_Dialog_SignIn", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Dialog_Title {
            get {
                return ResourceManager.GetString("Publish_Dialog_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Handle_Hint {
            get {
                return ResourceManager.GetString("Publish_Handle_Hint", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Handle_Label {
            get {
                return ResourceManager.GetString("Publish_Handle_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_License_Arr_Label {
            get {
                return ResourceManager.GetString("Publish_License_Arr_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_License_Arr_Tooltip {
            get {
                return ResourceManager.GetString("Publish_License_Arr_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_License_CcByNc_Label {
            get {
                return ResourceManager.GetString("Publish_License_CcByNc_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_License_CcByNc_Tooltip {
            get {
                return ResourceManager.GetString("Publish_License_CcByNc_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_License_CcByNd_Label {
            get {
                return ResourceManager.GetString("Publish_License_CcByNd_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_License_CcByNd_Tooltip {
            get {
                return ResourceManager.GetString("Publish_License_CcByNd_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_License_CcBy_Label {
            get {
                return ResourceManager.GetString("Publish_License_CcBy_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_License_CcBy_Tooltip {
            get {
                return ResourceManager.GetString("Publish_License_CcBy_Tooltip", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_License_Label {
            get {
                return ResourceManager.GetString("Publish_License_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_License_MustStayNc {
            get {
                return ResourceManager.GetString("Publish_License_MustStayNc", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Menu_PublishProfile_Label {
            get {
                return ResourceManager.GetString("Publish_Menu_PublishProfile_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Menu_PublishRules_Label {
            get {
                return ResourceManager.GetString("Publish_Menu_PublishRules_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Menu_PublishSection_Label {
            get {
                return ResourceManager.GetString("Publish_Menu_PublishSection_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Name_Label {
            get {
                return ResourceManager.GetString("Publish_Name_Label", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_NewVersion {
            get {
                return ResourceManager.GetString("Publish_NewVersion", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Rejected_IncompatibleMap {
            get {
                return ResourceManager.GetString("Publish_Rejected_IncompatibleMap", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Rejected_MissingCapability {
            get {
                return ResourceManager.GetString("Publish_Rejected_MissingCapability", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Rejected_NewerVersion {
            get {
                return ResourceManager.GetString("Publish_Rejected_NewerVersion", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Rejected_TimedOut {
            get {
                return ResourceManager.GetString("Publish_Rejected_TimedOut", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Rejected_TooComplex {
            get {
                return ResourceManager.GetString("Publish_Rejected_TooComplex", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Rejected_TooLarge {
            get {
                return ResourceManager.GetString("Publish_Rejected_TooLarge", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Rejected_Unreadable {
            get {
                return ResourceManager.GetString("Publish_Rejected_Unreadable", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Rejected_WrongKind {
            get {
                return ResourceManager.GetString("Publish_Rejected_WrongKind", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_DerivativeNotAllowed {
            get {
                return ResourceManager.GetString("Publish_Status_DerivativeNotAllowed", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_Duplicate {
            get {
                return ResourceManager.GetString("Publish_Status_Duplicate", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_Failed {
            get {
                return ResourceManager.GetString("Publish_Status_Failed", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_HandleInvalid {
            get {
                return ResourceManager.GetString("Publish_Status_HandleInvalid", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_HandleTaken {
            get {
                return ResourceManager.GetString("Publish_Status_HandleTaken", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_Held {
            get {
                return ResourceManager.GetString("Publish_Status_Held", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_ItemLimit {
            get {
                return ResourceManager.GetString("Publish_Status_ItemLimit", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_NoLedMap {
            get {
                return ResourceManager.GetString("Publish_Status_NoLedMap", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_PackageFailed {
            get {
                return ResourceManager.GetString("Publish_Status_PackageFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_PickHandle {
            get {
                return ResourceManager.GetString("Publish_Status_PickHandle", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_Published {
            get {
                return ResourceManager.GetString("Publish_Status_Published", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_PublishedVersion_Format {
            get {
                return ResourceManager.GetString("Publish_Status_PublishedVersion_Format", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_SignIn {
            get {
                return ResourceManager.GetString("Publish_Status_SignIn", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_SignInAgain {
            get {
                return ResourceManager.GetString("Publish_Status_SignInAgain", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_SourceUnavailable {
            get {
                return ResourceManager.GetString("Publish_Status_SourceUnavailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_StillValidating {
            get {
                return ResourceManager.GetString("Publish_Status_StillValidating", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_Suspended {
            get {
                return ResourceManager.GetString("Publish_Status_Suspended", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_TakenDown {
            get {
                return ResourceManager.GetString("Publish_Status_TakenDown", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_ThumbnailFailed {
            get {
                return ResourceManager.GetString("Publish_Status_ThumbnailFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_TooManyPublishes {
            get {
                return ResourceManager.GetString("Publish_Status_TooManyPublishes", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_Unavailable {
            get {
                return ResourceManager.GetString("Publish_Status_Unavailable", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_UpdatedElsewhere {
            get {
                return ResourceManager.GetString("Publish_Status_UpdatedElsewhere", Culture) ?? string.Empty;
            }
        }
        
        public static string Publish_Status_Validating {
            get {
                return ResourceManager.GetString("Publish_Status_Validating", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_DashboardsNotSupported {
            get {
                return ResourceManager.GetString("Refusal_DashboardsNotSupported", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_IncompatibleMapFormat {
            get {
                return ResourceManager.GetString("Refusal_IncompatibleMapFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_MissingCapability {
            get {
                return ResourceManager.GetString("Refusal_MissingCapability", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_NewerVersion {
            get {
                return ResourceManager.GetString("Refusal_NewerVersion", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_NewerVersionFormat {
            get {
                return ResourceManager.GetString("Refusal_NewerVersionFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_NotAPackage {
            get {
                return ResourceManager.GetString("Refusal_NotAPackage", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_OpenedPathNotAllowed {
            get {
                return ResourceManager.GetString("Refusal_OpenedPathNotAllowed", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_TooComplex {
            get {
                return ResourceManager.GetString("Refusal_TooComplex", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_TooLarge {
            get {
                return ResourceManager.GetString("Refusal_TooLarge", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_UnknownWheelFormat {
            get {
                return ResourceManager.GetString("Refusal_UnknownWheelFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_Unreadable {
            get {
                return ResourceManager.GetString("Refusal_Unreadable", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_WrongKind_Dashboard {
            get {
                return ResourceManager.GetString("Refusal_WrongKind_Dashboard", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_WrongKind_LedRules {
            get {
                return ResourceManager.GetString("Refusal_WrongKind_LedRules", Culture) ?? string.Empty;
            }
        }
        
        public static string Refusal_WrongKind_NotLedProfile {
            get {
                return ResourceManager.GetString("Refusal_WrongKind_NotLedProfile", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Action {
            get {
                return ResourceManager.GetString("Restore_Action", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Description {
            get {
                return ResourceManager.GetString("Restore_Description", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Device_Unknown {
            get {
                return ResourceManager.GetString("Restore_Device_Unknown", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Empty {
            get {
                return ResourceManager.GetString("Restore_Empty", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_ItemDetailFormat {
            get {
                return ResourceManager.GetString("Restore_ItemDetailFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Kind_Dashboard {
            get {
                return ResourceManager.GetString("Restore_Kind_Dashboard", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Kind_LedProfile {
            get {
                return ResourceManager.GetString("Restore_Kind_LedProfile", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Kind_Settings {
            get {
                return ResourceManager.GetString("Restore_Kind_Settings", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_ListFailedFormat {
            get {
                return ResourceManager.GetString("Restore_ListFailedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_SafeMode {
            get {
                return ResourceManager.GetString("Restore_SafeMode", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Settings_AppliedFormat {
            get {
                return ResourceManager.GetString("Restore_Settings_AppliedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Settings_Failed {
            get {
                return ResourceManager.GetString("Restore_Settings_Failed", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Settings_Refused {
            get {
                return ResourceManager.GetString("Restore_Settings_Refused", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Settings_Unchanged {
            get {
                return ResourceManager.GetString("Restore_Settings_Unchanged", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_SignedOut {
            get {
                return ResourceManager.GetString("Restore_SignedOut", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Status_FailedFormat {
            get {
                return ResourceManager.GetString("Restore_Status_FailedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Status_RefusedFormat {
            get {
                return ResourceManager.GetString("Restore_Status_RefusedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Status_Restored {
            get {
                return ResourceManager.GetString("Restore_Status_Restored", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Status_RestoredAsCopy {
            get {
                return ResourceManager.GetString("Restore_Status_RestoredAsCopy", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Status_Skipped {
            get {
                return ResourceManager.GetString("Restore_Status_Skipped", Culture) ?? string.Empty;
            }
        }
        
        public static string Restore_Title {
            get {
                return ResourceManager.GetString("Restore_Title", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleSetRefusal_MissingCapability {
            get {
                return ResourceManager.GetString("RuleSetRefusal_MissingCapability", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleSetRefusal_NoCompatibleRules {
            get {
                return ResourceManager.GetString("RuleSetRefusal_NoCompatibleRules", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleSetRefusal_NoCompatibleRulesFormat {
            get {
                return ResourceManager.GetString("RuleSetRefusal_NoCompatibleRulesFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleSetRefusal_NotAPackage {
            get {
                return ResourceManager.GetString("RuleSetRefusal_NotAPackage", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleSetRefusal_TooComplex {
            get {
                return ResourceManager.GetString("RuleSetRefusal_TooComplex", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleSetRefusal_TooLarge {
            get {
                return ResourceManager.GetString("RuleSetRefusal_TooLarge", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleSetRefusal_WrongKind_LedProfile {
            get {
                return ResourceManager.GetString("RuleSetRefusal_WrongKind_LedProfile", Culture) ?? string.Empty;
            }
        }
        
        public static string RuleSet_DefaultNameFormat {
            get {
                return ResourceManager.GetString("RuleSet_DefaultNameFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_AlreadyHaveFormat {
            get {
                return ResourceManager.GetString("Snackbar_AlreadyHaveFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_ExportFailed {
            get {
                return ResourceManager.GetString("Snackbar_ExportFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_ExportLicenseBlocked {
            get {
                return ResourceManager.GetString("Snackbar_ExportLicenseBlocked", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_ExportedFormat {
            get {
                return ResourceManager.GetString("Snackbar_ExportedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_ImportSaveFailed {
            get {
                return ResourceManager.GetString("Snackbar_ImportSaveFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_ImportedFormat {
            get {
                return ResourceManager.GetString("Snackbar_ImportedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_ImportedRenamedFormat {
            get {
                return ResourceManager.GetString("Snackbar_ImportedRenamedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_InsertNeedsProfile {
            get {
                return ResourceManager.GetString("Snackbar_InsertNeedsProfile", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_InsertProfileGone {
            get {
                return ResourceManager.GetString("Snackbar_InsertProfileGone", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_InsertTooComplex {
            get {
                return ResourceManager.GetString("Snackbar_InsertTooComplex", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_LedRulesTitle {
            get {
                return ResourceManager.GetString("Snackbar_LedRulesTitle", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_NoRulesToShare {
            get {
                return ResourceManager.GetString("Snackbar_NoRulesToShare", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_OverwrittenFormat {
            get {
                return ResourceManager.GetString("Snackbar_OverwrittenFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_RuleSetExportFailed {
            get {
                return ResourceManager.GetString("Snackbar_RuleSetExportFailed", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_RuleSetExportedFormat {
            get {
                return ResourceManager.GetString("Snackbar_RuleSetExportedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_RuleSetExportedFormat_One {
            get {
                return ResourceManager.GetString("Snackbar_RuleSetExportedFormat_One", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_RuleSetNeedsLedPage {
            get {
                return ResourceManager.GetString("Snackbar_RuleSetNeedsLedPage", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_RulesInsertedFormat {
            get {
                return ResourceManager.GetString("Snackbar_RulesInsertedFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Snackbar_RulesInsertedFormat_One {
            get {
                return ResourceManager.GetString("Snackbar_RulesInsertedFormat_One", Culture) ?? string.Empty;
            }
        }
        
        public static string Warning_AdjustedValuesFormat {
            get {
                return ResourceManager.GetString("Warning_AdjustedValuesFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Warning_MissingRoleFormat {
            get {
                return ResourceManager.GetString("Warning_MissingRoleFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Warning_MissingRoleFormat_One {
            get {
                return ResourceManager.GetString("Warning_MissingRoleFormat_One", Culture) ?? string.Empty;
            }
        }
        
        public static string Warning_RulesLeftOutFormat {
            get {
                return ResourceManager.GetString("Warning_RulesLeftOutFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Warning_RulesLeftOutFormat_One {
            get {
                return ResourceManager.GetString("Warning_RulesLeftOutFormat_One", Culture) ?? string.Empty;
            }
        }
        
        public static string Warning_RulesLeftOutMoreFormat {
            get {
                return ResourceManager.GetString("Warning_RulesLeftOutMoreFormat", Culture) ?? string.Empty;
            }
        }
        
        public static string Warning_UnknownGroupsFormat {
            get {
                return ResourceManager.GetString("Warning_UnknownGroupsFormat", Culture) ?? string.Empty;
            }
        }
    }
}
