/*
 * Exposes each text entry of the embedded LedWorkspaceStrings resources as a read-only static
 * string property. Every property passes its own key and the shared Culture setting to one shared
 * ResourceManager, which is created on first use. A missing entry becomes an empty string instead
 * of null. No text is stored in the class, so each read is a fresh lookup. Setting Culture changes
 * what the next read returns, but not text a caller already holds. No setup call is needed,
 * because the first property read builds the manager.
 */
namespace SimOs.Resources.Strings
{
    /// <summary>
    /// Static holder with no instance state. The only shared data are the manager field and
    /// Culture, and every string property depends on both.
    /// </summary>
    public static class LedWorkspaceStrings
    {
        /// <summary>
        /// Null until ResourceManager is first read. After that it holds the one manager that every
        /// property lookup goes through, for the life of the process.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceManager;

        /// <summary>
        /// Builds the manager on first read and stores it, so later reads return the same object.
        /// The constructor loads nothing; resources are located at the first GetString call. The
        /// base name is a fixed literal, not taken from the type, so it must match the embedded
        /// resource name. Renaming or moving the resources without changing this literal still
        /// compiles, but lookups then throw. No lock guards the assignment, so two threads reading
        /// this first at the same moment can each build a manager, and later reads keep whichever
        /// one was stored last.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager
            => resourceManager ?? (resourceManager = new global::System.Resources.ResourceManager("SimOs.Resources.Strings.LedWorkspaceStrings", typeof(LedWorkspaceStrings).Assembly));

        /// <summary>
        /// Culture passed to every lookup, and null at start. With null, GetString uses the calling
        /// thread's current UI culture, so different threads can get different languages. Setting a
        /// concrete culture forces that language for all threads and all properties at once,
        /// because the value is static. Setting CultureInfo.InvariantCulture reads the neutral
        /// resources directly. Setting it back to null returns to each thread's own UI culture.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>
        /// Every property follows this pattern: pass its key and Culture to GetString, then turn a
        /// null result into an empty string. GetString walks the culture fallback chain. With
        /// Culture set to fr-CA it tries fr-CA resources, then fr, then the neutral resources, and
        /// only if all three lack the key does it return null, which the caller receives as an
        /// empty string. There is no catch around the call. If no resources exist for the base name
        /// at all, or the entry under the key is not a string, GetString's exception reaches the
        /// caller.
        /// </summary>
        public static string ColorTab_GradientBreak_Action => ResourceManager.GetString("ColorTab_GradientBreak_Action", Culture) ?? string.Empty;

        /// <summary>
        /// Message and Title in this trio are separate keys looked up independently, so a
        /// translation can supply one and lack the other. The missing one falls back to neutral
        /// text on its own, and texts shown side by side may then be in two languages.
        /// </summary>
        public static string ColorTab_GradientBreak_Message => ResourceManager.GetString("ColorTab_GradientBreak_Message", Culture) ?? string.Empty;

        public static string ColorTab_GradientBreak_Title => ResourceManager.GetString("ColorTab_GradientBreak_Title", Culture) ?? string.Empty;

        public static string ColorTab_MixedSelection_Hint => ResourceManager.GetString("ColorTab_MixedSelection_Hint", Culture) ?? string.Empty;

        public static string ColorTab_NoGroupsSelected_Hint => ResourceManager.GetString("ColorTab_NoGroupsSelected_Hint", Culture) ?? string.Empty;

        /// <summary>
        /// Each key is matched as written in its literal, and case-sensitively unless the manager's
        /// IgnoreCase flag is set. Because ResourceManager is public, any caller can set that flag,
        /// and it then affects every property here. A typo in a literal does not fail the build:
        /// the lookup returns null and the property yields an empty string.
        /// </summary>
        public static string Copy_AllPhases_Label => ResourceManager.GetString("Copy_AllPhases_Label", Culture) ?? string.Empty;

        public static string Copy_DestinationGroups_Label => ResourceManager.GetString("Copy_DestinationGroups_Label", Culture) ?? string.Empty;

        public static string Copy_DestinationRule_Label => ResourceManager.GetString("Copy_DestinationRule_Label", Culture) ?? string.Empty;

        public static string Copy_Expand_Label => ResourceManager.GetString("Copy_Expand_Label", Culture) ?? string.Empty;

        public static string Copy_Heading => ResourceManager.GetString("Copy_Heading", Culture) ?? string.Empty;

        /// <summary>
        /// Properties whose keys end in _Format return the stored text unchanged. Nothing here
        /// substitutes arguments, so any placeholders it holds reach the caller unfilled. When the
        /// key is missing, the empty fallback passed to string.Format yields another empty string
        /// without an exception. A missing format entry therefore shows as blank text rather than
        /// raising an error.
        /// </summary>
        public static string Copy_Incompatible_Format => ResourceManager.GetString("Copy_Incompatible_Format", Culture) ?? string.Empty;

        public static string Copy_InvalidSelection_Message => ResourceManager.GetString("Copy_InvalidSelection_Message", Culture) ?? string.Empty;

        public static string Copy_NoPreview_Message => ResourceManager.GetString("Copy_NoPreview_Message", Culture) ?? string.Empty;

        public static string Copy_Paste_Button => ResourceManager.GetString("Copy_Paste_Button", Culture) ?? string.Empty;

        /// <summary>
        /// Properties are arranged in ordinal order of their keys. That puts
        /// Copy_PhaseChoice_Format before Copy_Phase_Label because 'C' (0x43) sorts below '_'
        /// (0x5F). Keeping a new entry in the same order keeps each prefix family together.
        /// </summary>
        public static string Copy_PhaseChoice_Format => ResourceManager.GetString("Copy_PhaseChoice_Format", Culture) ?? string.Empty;

        public static string Copy_Phase_Label => ResourceManager.GetString("Copy_Phase_Label", Culture) ?? string.Empty;

        public static string Copy_Preview_Button => ResourceManager.GetString("Copy_Preview_Button", Culture) ?? string.Empty;

        public static string Copy_Preview_Format => ResourceManager.GetString("Copy_Preview_Format", Culture) ?? string.Empty;

        public static string Copy_Scope_Label => ResourceManager.GetString("Copy_Scope_Label", Culture) ?? string.Empty;

        public static string Copy_Skipped_Format => ResourceManager.GetString("Copy_Skipped_Format", Culture) ?? string.Empty;

        public static string Copy_SourceGroups_Label => ResourceManager.GetString("Copy_SourceGroups_Label", Culture) ?? string.Empty;

        public static string Copy_SourceRule_Label => ResourceManager.GetString("Copy_SourceRule_Label", Culture) ?? string.Empty;

        public static string Copy_Stale_Message => ResourceManager.GetString("Copy_Stale_Message", Culture) ?? string.Empty;

        public static string Copy_ThisPhase_Label => ResourceManager.GetString("Copy_ThisPhase_Label", Culture) ?? string.Empty;

        public static string Copy_Unused_Format => ResourceManager.GetString("Copy_Unused_Format", Culture) ?? string.Empty;

        /// <summary>
        /// The EffectType keys share a prefix, but each is still an unrelated lookup. Nothing here
        /// maps an effect value to a key, so adding an effect needs both a resource entry and a new
        /// property whose literal matches that entry's name.
        /// </summary>
        public static string EffectType_FlagColorMap => ResourceManager.GetString("EffectType_FlagColorMap", Culture) ?? string.Empty;

        public static string EffectType_Flash => ResourceManager.GetString("EffectType_Flash", Culture) ?? string.Empty;

        public static string EffectType_Gradient => ResourceManager.GetString("EffectType_Gradient", Culture) ?? string.Empty;

        public static string EffectType_MatrixGlyph => ResourceManager.GetString("EffectType_MatrixGlyph", Culture) ?? string.Empty;

        public static string EffectType_PerLedColors => ResourceManager.GetString("EffectType_PerLedColors", Culture) ?? string.Empty;

        public static string EffectType_Pulse => ResourceManager.GetString("EffectType_Pulse", Culture) ?? string.Empty;

        public static string EffectType_RpmBar => ResourceManager.GetString("EffectType_RpmBar", Culture) ?? string.Empty;

        public static string EffectType_Solid => ResourceManager.GetString("EffectType_Solid", Culture) ?? string.Empty;

        public static string EffectType_Unsupported => ResourceManager.GetString("EffectType_Unsupported", Culture) ?? string.Empty;

        /// <summary>
        /// AutomationName keys use the same empty fallback, so a missing entry yields an empty
        /// string, never null. Code that tests for null to detect a missing text never sees it from
        /// this class.
        /// </summary>
        public static string GroupsTab_EnabledCheckbox_AutomationName => ResourceManager.GetString("GroupsTab_EnabledCheckbox_AutomationName", Culture) ?? string.Empty;

        public static string GroupsTab_EnabledCheckbox_Tooltip => ResourceManager.GetString("GroupsTab_EnabledCheckbox_Tooltip", Culture) ?? string.Empty;

        public static string GroupsTab_TelemetryDriven_Tooltip => ResourceManager.GetString("GroupsTab_TelemetryDriven_Tooltip", Culture) ?? string.Empty;

        public static string GroupsTab_UltraLinkDriven_AutomationName => ResourceManager.GetString("GroupsTab_UltraLinkDriven_AutomationName", Culture) ?? string.Empty;

        public static string GroupsTab_UltraLinkDriven_Tooltip => ResourceManager.GetString("GroupsTab_UltraLinkDriven_Tooltip", Culture) ?? string.Empty;

        /// <summary>
        /// Inspection keys with no _Format, _Button or similar suffix are fetched the same way. A
        /// suffix is only part of the key text and changes nothing in how the value is obtained.
        /// </summary>
        public static string Inspection_Applied => ResourceManager.GetString("Inspection_Applied", Culture) ?? string.Empty;

        public static string Inspection_Combined_Button => ResourceManager.GetString("Inspection_Combined_Button", Culture) ?? string.Empty;

        /// <summary>
        /// Each property reads Culture at the moment it is called. If another thread changes
        /// Culture between two reads, one read can return text in the old language and the next in
        /// the new one.
        /// </summary>
        public static string Inspection_Covered_Format => ResourceManager.GetString("Inspection_Covered_Format", Culture) ?? string.Empty;

        public static string Inspection_Disabled => ResourceManager.GetString("Inspection_Disabled", Culture) ?? string.Empty;

        public static string Inspection_Excluded => ResourceManager.GetString("Inspection_Excluded", Culture) ?? string.Empty;

        public static string Inspection_Heading => ResourceManager.GetString("Inspection_Heading", Culture) ?? string.Empty;

        public static string Inspection_Inactive => ResourceManager.GetString("Inspection_Inactive", Culture) ?? string.Empty;

        public static string Inspection_Led_Label => ResourceManager.GetString("Inspection_Led_Label", Culture) ?? string.Empty;

        public static string Inspection_Mixed_Format => ResourceManager.GetString("Inspection_Mixed_Format", Culture) ?? string.Empty;

        public static string Inspection_NoContribution => ResourceManager.GetString("Inspection_NoContribution", Culture) ?? string.Empty;

        public static string Inspection_NoFrame => ResourceManager.GetString("Inspection_NoFrame", Culture) ?? string.Empty;

        public static string Inspection_OffPhase => ResourceManager.GetString("Inspection_OffPhase", Culture) ?? string.Empty;

        public static string Inspection_Outside => ResourceManager.GetString("Inspection_Outside", Culture) ?? string.Empty;

        public static string Inspection_RenderFailed => ResourceManager.GetString("Inspection_RenderFailed", Culture) ?? string.Empty;

        public static string Inspection_Stale => ResourceManager.GetString("Inspection_Stale", Culture) ?? string.Empty;

        public static string Inspection_ThisRule_Button => ResourceManager.GetString("Inspection_ThisRule_Button", Culture) ?? string.Empty;

        public static string Inspection_Transparent => ResourceManager.GetString("Inspection_Transparent", Culture) ?? string.Empty;

        public static string Inspection_Unavailable => ResourceManager.GetString("Inspection_Unavailable", Culture) ?? string.Empty;

        public static string Inspection_Unresolved => ResourceManager.GetString("Inspection_Unresolved", Culture) ?? string.Empty;

        public static string Inspection_Unsupported => ResourceManager.GetString("Inspection_Unsupported", Culture) ?? string.Empty;

        public static string Inspection_Waiting => ResourceManager.GetString("Inspection_Waiting", Culture) ?? string.Empty;

        public static string Inspection_ZeroMix => ResourceManager.GetString("Inspection_ZeroMix", Culture) ?? string.Empty;

        /// <summary>
        /// Each read of a Layering property repeats the GetString call, like every property here.
        /// The manager keeps resource sets it has already loaded, so a repeat costs a lookup, not a
        /// reload. A caller that needs the same text often can read it once and keep it, at the
        /// cost of missing later Culture changes.
        /// </summary>
        public static string Layering_Heading => ResourceManager.GetString("Layering_Heading", Culture) ?? string.Empty;

        public static string Layering_Legacy_Status => ResourceManager.GetString("Layering_Legacy_Status", Culture) ?? string.Empty;

        public static string Layering_MixAmount_Label => ResourceManager.GetString("Layering_MixAmount_Label", Culture) ?? string.Empty;

        public static string Layering_Mix_Button => ResourceManager.GetString("Layering_Mix_Button", Culture) ?? string.Empty;

        public static string Layering_Mix_Status => ResourceManager.GetString("Layering_Mix_Status", Culture) ?? string.Empty;

        public static string Layering_Replace_Button => ResourceManager.GetString("Layering_Replace_Button", Culture) ?? string.Empty;

        public static string Layering_Replace_Status => ResourceManager.GetString("Layering_Replace_Status", Culture) ?? string.Empty;

        public static string Layering_ZeroMix_Help => ResourceManager.GetString("Layering_ZeroMix_Help", Culture) ?? string.Empty;

        /// <summary>
        /// The two LedAddress keys share a prefix but are independent. Nothing in this class
        /// chooses between the group text and the individual-LED text; that choice is left to the
        /// caller.
        /// </summary>
        public static string LedAddress_Group_Format => ResourceManager.GetString("LedAddress_Group_Format", Culture) ?? string.Empty;

        public static string LedAddress_IndividualLed_Format => ResourceManager.GetString("LedAddress_IndividualLed_Format", Culture) ?? string.Empty;

        /// <summary>
        /// The MapReview reason keys and MapReview_Reason_Format are separate entries. Nothing here
        /// combines a reason with the format text, so each property returns only its own entry.
        /// </summary>
        public static string MapReview_AmbiguousDestination_Reason => ResourceManager.GetString("MapReview_AmbiguousDestination_Reason", Culture) ?? string.Empty;

        public static string MapReview_Count_Format => ResourceManager.GetString("MapReview_Count_Format", Culture) ?? string.Empty;

        public static string MapReview_DuplicateDestination_Reason => ResourceManager.GetString("MapReview_DuplicateDestination_Reason", Culture) ?? string.Empty;

        public static string MapReview_Heading => ResourceManager.GetString("MapReview_Heading", Culture) ?? string.Empty;

        public static string MapReview_InvalidDestination_Message => ResourceManager.GetString("MapReview_InvalidDestination_Message", Culture) ?? string.Empty;

        public static string MapReview_LedOrdinal_Format => ResourceManager.GetString("MapReview_LedOrdinal_Format", Culture) ?? string.Empty;

        public static string MapReview_Message => ResourceManager.GetString("MapReview_Message", Culture) ?? string.Empty;

        public static string MapReview_MissingContext_Reason => ResourceManager.GetString("MapReview_MissingContext_Reason", Culture) ?? string.Empty;

        public static string MapReview_MissingDestination_Reason => ResourceManager.GetString("MapReview_MissingDestination_Reason", Culture) ?? string.Empty;

        public static string MapReview_NoEntries => ResourceManager.GetString("MapReview_NoEntries", Culture) ?? string.Empty;

        public static string MapReview_Reason_Format => ResourceManager.GetString("MapReview_Reason_Format", Culture) ?? string.Empty;

        public static string MapReview_Remap_Button => ResourceManager.GetString("MapReview_Remap_Button", Culture) ?? string.Empty;

        public static string MapReview_Remove_Button => ResourceManager.GetString("MapReview_Remove_Button", Culture) ?? string.Empty;

        public static string MapReview_ReviewReason_Message => ResourceManager.GetString("MapReview_ReviewReason_Message", Culture) ?? string.Empty;

        public static string MapReview_Source_Format => ResourceManager.GetString("MapReview_Source_Format", Culture) ?? string.Empty;

        public static string MapReview_TargetChoice_Format => ResourceManager.GetString("MapReview_TargetChoice_Format", Culture) ?? string.Empty;

        public static string MapReview_Target_Label => ResourceManager.GetString("MapReview_Target_Label", Culture) ?? string.Empty;

        public static string MapReview_Unknown_Label => ResourceManager.GetString("MapReview_Unknown_Label", Culture) ?? string.Empty;

        /// <summary>
        /// Painting is the largest prefix family, and its properties follow the shared pattern
        /// exactly. They differ only in the key literal, which must equal the entry name in each
        /// culture's resources for that translation to apply.
        /// </summary>
        public static string Painting_AddIndividualLedRule_Name => ResourceManager.GetString("Painting_AddIndividualLedRule_Name", Culture) ?? string.Empty;

        public static string Painting_AddRule_Button => ResourceManager.GetString("Painting_AddRule_Button", Culture) ?? string.Empty;

        public static string Painting_ApplySelected_Button => ResourceManager.GetString("Painting_ApplySelected_Button", Culture) ?? string.Empty;

        public static string Painting_ApplySelected_Format => ResourceManager.GetString("Painting_ApplySelected_Format", Culture) ?? string.Empty;

        public static string Painting_Assignment_Black => ResourceManager.GetString("Painting_Assignment_Black", Culture) ?? string.Empty;

        public static string Painting_Assignment_Black_Cue => ResourceManager.GetString("Painting_Assignment_Black_Cue", Culture) ?? string.Empty;

        public static string Painting_Assignment_Custom => ResourceManager.GetString("Painting_Assignment_Custom", Culture) ?? string.Empty;

        public static string Painting_Assignment_Custom_Cue => ResourceManager.GetString("Painting_Assignment_Custom_Cue", Culture) ?? string.Empty;

        public static string Painting_Assignment_Effect => ResourceManager.GetString("Painting_Assignment_Effect", Culture) ?? string.Empty;

        public static string Painting_Assignment_Effect_Cue => ResourceManager.GetString("Painting_Assignment_Effect_Cue", Culture) ?? string.Empty;

        public static string Painting_Assignment_Transparent => ResourceManager.GetString("Painting_Assignment_Transparent", Culture) ?? string.Empty;

        public static string Painting_Assignment_Transparent_Cue => ResourceManager.GetString("Painting_Assignment_Transparent_Cue", Culture) ?? string.Empty;

        public static string Painting_Black_Button => ResourceManager.GetString("Painting_Black_Button", Culture) ?? string.Empty;

        public static string Painting_Brush_Label => ResourceManager.GetString("Painting_Brush_Label", Culture) ?? string.Empty;

        public static string Painting_ChooseOwner_Message => ResourceManager.GetString("Painting_ChooseOwner_Message", Culture) ?? string.Empty;

        public static string Painting_ClearSelection_Button => ResourceManager.GetString("Painting_ClearSelection_Button", Culture) ?? string.Empty;

        public static string Painting_ColorPicker_AutomationName => ResourceManager.GetString("Painting_ColorPicker_AutomationName", Culture) ?? string.Empty;

        public static string Painting_Coverage_Format => ResourceManager.GetString("Painting_Coverage_Format", Culture) ?? string.Empty;

        public static string Painting_DeviceDisconnected_Message => ResourceManager.GetString("Painting_DeviceDisconnected_Message", Culture) ?? string.Empty;

        public static string Painting_EditLeds_Button => ResourceManager.GetString("Painting_EditLeds_Button", Culture) ?? string.Empty;

        public static string Painting_GroupSelectedCount_Format => ResourceManager.GetString("Painting_GroupSelectedCount_Format", Culture) ?? string.Empty;

        public static string Painting_GroupSelection_AutomationName => ResourceManager.GetString("Painting_GroupSelection_AutomationName", Culture) ?? string.Empty;

        public static string Painting_GroupUnavailable_Tooltip => ResourceManager.GetString("Painting_GroupUnavailable_Tooltip", Culture) ?? string.Empty;

        public static string Painting_HiddenCount_Format => ResourceManager.GetString("Painting_HiddenCount_Format", Culture) ?? string.Empty;

        public static string Painting_Identify_Button => ResourceManager.GetString("Painting_Identify_Button", Culture) ?? string.Empty;

        public static string Painting_InputUnavailable_Message => ResourceManager.GetString("Painting_InputUnavailable_Message", Culture) ?? string.Empty;

        public static string Painting_LedIdentityUnavailable_Tooltip => ResourceManager.GetString("Painting_LedIdentityUnavailable_Tooltip", Culture) ?? string.Empty;

        public static string Painting_LedRow_Format => ResourceManager.GetString("Painting_LedRow_Format", Culture) ?? string.Empty;

        public static string Painting_List_Tab => ResourceManager.GetString("Painting_List_Tab", Culture) ?? string.Empty;

        public static string Painting_NoEligibleOwner_Message => ResourceManager.GetString("Painting_NoEligibleOwner_Message", Culture) ?? string.Empty;

        public static string Painting_NoIndividualLedRules_Message => ResourceManager.GetString("Painting_NoIndividualLedRules_Message", Culture) ?? string.Empty;

        public static string Painting_NoOwner_Message => ResourceManager.GetString("Painting_NoOwner_Message", Culture) ?? string.Empty;

        public static string Painting_NoPresentations_Message => ResourceManager.GetString("Painting_NoPresentations_Message", Culture) ?? string.Empty;

        public static string Painting_NoRules_Message => ResourceManager.GetString("Painting_NoRules_Message", Culture) ?? string.Empty;

        public static string Painting_OwnerDisabled_Cue => ResourceManager.GetString("Painting_OwnerDisabled_Cue", Culture) ?? string.Empty;

        public static string Painting_OwnerDisabled_Tooltip => ResourceManager.GetString("Painting_OwnerDisabled_Tooltip", Culture) ?? string.Empty;

        public static string Painting_OwnerIncompatible_Reason => ResourceManager.GetString("Painting_OwnerIncompatible_Reason", Culture) ?? string.Empty;

        public static string Painting_OwnerManaged_Reason => ResourceManager.GetString("Painting_OwnerManaged_Reason", Culture) ?? string.Empty;

        public static string Painting_OwnerMapUnavailable_Reason => ResourceManager.GetString("Painting_OwnerMapUnavailable_Reason", Culture) ?? string.Empty;

        public static string Painting_OwnerUnavailable_Format => ResourceManager.GetString("Painting_OwnerUnavailable_Format", Culture) ?? string.Empty;

        public static string Painting_OwnerUnsupported_Reason => ResourceManager.GetString("Painting_OwnerUnsupported_Reason", Culture) ?? string.Empty;

        public static string Painting_Owner_Label => ResourceManager.GetString("Painting_Owner_Label", Culture) ?? string.Empty;

        public static string Painting_PaintGroupUnavailable_Format => ResourceManager.GetString("Painting_PaintGroupUnavailable_Format", Culture) ?? string.Empty;

        public static string Painting_PaintGroup_Format => ResourceManager.GetString("Painting_PaintGroup_Format", Culture) ?? string.Empty;

        public static string Painting_PaintGroup_Tooltip => ResourceManager.GetString("Painting_PaintGroup_Tooltip", Culture) ?? string.Empty;

        public static string Painting_Participation_Excluded => ResourceManager.GetString("Painting_Participation_Excluded", Culture) ?? string.Empty;

        public static string Painting_Participation_ExcludedWithAssignment_Format => ResourceManager.GetString("Painting_Participation_ExcludedWithAssignment_Format", Culture) ?? string.Empty;

        public static string Painting_Participation_Excluded_Cue => ResourceManager.GetString("Painting_Participation_Excluded_Cue", Culture) ?? string.Empty;

        public static string Painting_PauseView_Button => ResourceManager.GetString("Painting_PauseView_Button", Culture) ?? string.Empty;

        public static string Painting_PausedEarlierEdit_Message => ResourceManager.GetString("Painting_PausedEarlierEdit_Message", Culture) ?? string.Empty;

        public static string Painting_Presentation_Label => ResourceManager.GetString("Painting_Presentation_Label", Culture) ?? string.Empty;

        public static string Painting_RefreshPaused_Button => ResourceManager.GetString("Painting_RefreshPaused_Button", Culture) ?? string.Empty;

        public static string Painting_Remove_Button => ResourceManager.GetString("Painting_Remove_Button", Culture) ?? string.Empty;

        public static string Painting_ResumeView_Button => ResourceManager.GetString("Painting_ResumeView_Button", Culture) ?? string.Empty;

        public static string Painting_RevealHidden_Button => ResourceManager.GetString("Painting_RevealHidden_Button", Culture) ?? string.Empty;

        public static string Painting_Search_AutomationName => ResourceManager.GetString("Painting_Search_AutomationName", Culture) ?? string.Empty;

        public static string Painting_Search_Placeholder => ResourceManager.GetString("Painting_Search_Placeholder", Culture) ?? string.Empty;

        public static string Painting_SelectedCount_Format => ResourceManager.GetString("Painting_SelectedCount_Format", Culture) ?? string.Empty;

        public static string Painting_SpatialCoverage_Format => ResourceManager.GetString("Painting_SpatialCoverage_Format", Culture) ?? string.Empty;

        public static string Painting_SpatialUnavailable_Message => ResourceManager.GetString("Painting_SpatialUnavailable_Message", Culture) ?? string.Empty;

        public static string Painting_Spatial_Tab => ResourceManager.GetString("Painting_Spatial_Tab", Culture) ?? string.Empty;

        public static string Painting_TargetCluster_Format => ResourceManager.GetString("Painting_TargetCluster_Format", Culture) ?? string.Empty;

        public static string Painting_TargetGroups_Format => ResourceManager.GetString("Painting_TargetGroups_Format", Culture) ?? string.Empty;

        /// <summary>
        /// Painting_TargetIndividualLeds and Painting_TargetWholeDevice are distinct keys from the
        /// RuleTargetKind entries further down, despite similar names. Editing one entry's text
        /// leaves the other unchanged, and the two can differ within a single culture.
        /// </summary>
        public static string Painting_TargetIndividualLeds => ResourceManager.GetString("Painting_TargetIndividualLeds", Culture) ?? string.Empty;

        public static string Painting_TargetRole_Format => ResourceManager.GetString("Painting_TargetRole_Format", Culture) ?? string.Empty;

        public static string Painting_TargetWholeDevice => ResourceManager.GetString("Painting_TargetWholeDevice", Culture) ?? string.Empty;

        public static string Painting_TelemetryStale_Message => ResourceManager.GetString("Painting_TelemetryStale_Message", Culture) ?? string.Empty;

        public static string Painting_Transparent_Button => ResourceManager.GetString("Painting_Transparent_Button", Culture) ?? string.Empty;

        public static string Painting_UseEffectColor_Button => ResourceManager.GetString("Painting_UseEffectColor_Button", Culture) ?? string.Empty;

        public static string Painting_ViewRules_Button => ResourceManager.GetString("Painting_ViewRules_Button", Culture) ?? string.Empty;

        /// <summary>
        /// Tooltip keys return whatever the entry holds, including an empty string stored on
        /// purpose. That case cannot be told apart from a missing key, since both reach the caller
        /// as an empty string.
        /// </summary>
        public static string PaletteCard_DeleteColor_Tooltip => ResourceManager.GetString("PaletteCard_DeleteColor_Tooltip", Culture) ?? string.Empty;

        public static string PaletteCard_MoreActions_Tooltip => ResourceManager.GetString("PaletteCard_MoreActions_Tooltip", Culture) ?? string.Empty;

        public static string PaletteCard_MoveColorLeft_Tooltip => ResourceManager.GetString("PaletteCard_MoveColorLeft_Tooltip", Culture) ?? string.Empty;

        public static string PaletteCard_MoveColorRight_Tooltip => ResourceManager.GetString("PaletteCard_MoveColorRight_Tooltip", Culture) ?? string.Empty;

        /// <summary>
        /// A new phase-editor text must also be added to the neutral resources. A key present only
        /// in a culture-specific set is found for that culture. Every other culture falls back to
        /// neutral, gets null there, and so shows an empty string.
        /// </summary>
        public static string PhaseEditor_AddPhase_Button => ResourceManager.GetString("PhaseEditor_AddPhase_Button", Culture) ?? string.Empty;

        public static string PhaseEditor_AllPhases_Button => ResourceManager.GetString("PhaseEditor_AllPhases_Button", Culture) ?? string.Empty;

        public static string PhaseEditor_AutomaticCheckered_Summary => ResourceManager.GetString("PhaseEditor_AutomaticCheckered_Summary", Culture) ?? string.Empty;

        public static string PhaseEditor_AutomaticPulseBase_Summary => ResourceManager.GetString("PhaseEditor_AutomaticPulseBase_Summary", Culture) ?? string.Empty;

        public static string PhaseEditor_AutomaticPulseTransparent_Summary => ResourceManager.GetString("PhaseEditor_AutomaticPulseTransparent_Summary", Culture) ?? string.Empty;

        public static string PhaseEditor_Automatic_Label => ResourceManager.GetString("PhaseEditor_Automatic_Label", Culture) ?? string.Empty;

        public static string PhaseEditor_CheckeredIndependent_Hint => ResourceManager.GetString("PhaseEditor_CheckeredIndependent_Hint", Culture) ?? string.Empty;

        public static string PhaseEditor_Customize_Button => ResourceManager.GetString("PhaseEditor_Customize_Button", Culture) ?? string.Empty;

        public static string PhaseEditor_Cycle_Format => ResourceManager.GetString("PhaseEditor_Cycle_Format", Culture) ?? string.Empty;

        public static string PhaseEditor_EditingPhase_Format => ResourceManager.GetString("PhaseEditor_EditingPhase_Format", Culture) ?? string.Empty;

        public static string PhaseEditor_HoldDuration_Label => ResourceManager.GetString("PhaseEditor_HoldDuration_Label", Culture) ?? string.Empty;

        public static string PhaseEditor_MoveEarlier_Button => ResourceManager.GetString("PhaseEditor_MoveEarlier_Button", Culture) ?? string.Empty;

        public static string PhaseEditor_MoveLater_Button => ResourceManager.GetString("PhaseEditor_MoveLater_Button", Culture) ?? string.Empty;

        public static string PhaseEditor_PhaseOptions_Header => ResourceManager.GetString("PhaseEditor_PhaseOptions_Header", Culture) ?? string.Empty;

        public static string PhaseEditor_Phase_Format => ResourceManager.GetString("PhaseEditor_Phase_Format", Culture) ?? string.Empty;

        public static string PhaseEditor_Phases_Heading => ResourceManager.GetString("PhaseEditor_Phases_Heading", Culture) ?? string.Empty;

        public static string PhaseEditor_PulseClosingFade => ResourceManager.GetString("PhaseEditor_PulseClosingFade", Culture) ?? string.Empty;

        public static string PhaseEditor_RemovePhase_Button => ResourceManager.GetString("PhaseEditor_RemovePhase_Button", Culture) ?? string.Empty;

        public static string PhaseEditor_ResumeCustom_Button => ResourceManager.GetString("PhaseEditor_ResumeCustom_Button", Culture) ?? string.Empty;

        public static string PhaseEditor_Selected_Status => ResourceManager.GetString("PhaseEditor_Selected_Status", Culture) ?? string.Empty;

        public static string PhaseEditor_SharedDuration_Label => ResourceManager.GetString("PhaseEditor_SharedDuration_Label", Culture) ?? string.Empty;

        public static string PhaseEditor_ThisPhase_Button => ResourceManager.GetString("PhaseEditor_ThisPhase_Button", Culture) ?? string.Empty;

        public static string PhaseEditor_TransitionDuration_Label => ResourceManager.GetString("PhaseEditor_TransitionDuration_Label", Culture) ?? string.Empty;

        public static string PhaseEditor_UseAutomatic_Button => ResourceManager.GetString("PhaseEditor_UseAutomatic_Button", Culture) ?? string.Empty;

        public static string PhaseEditor_UseSharedDuration_Button => ResourceManager.GetString("PhaseEditor_UseSharedDuration_Button", Culture) ?? string.Empty;

        /// <summary>
        /// The five PlacementLight keys are read one at a time. The class offers no list or
        /// enumeration of keys, so code that needs all of them must name each property.
        /// </summary>
        public static string PlacementLight_EdgeOfEach => ResourceManager.GetString("PlacementLight_EdgeOfEach", Culture) ?? string.Empty;

        public static string PlacementLight_FirstLed => ResourceManager.GetString("PlacementLight_FirstLed", Culture) ?? string.Empty;

        public static string PlacementLight_LastLed => ResourceManager.GetString("PlacementLight_LastLed", Culture) ?? string.Empty;

        public static string PlacementLight_SecondLed => ResourceManager.GetString("PlacementLight_SecondLed", Culture) ?? string.Empty;

        public static string PlacementLight_Whole => ResourceManager.GetString("PlacementLight_Whole", Culture) ?? string.Empty;

        public static string RuleBody_Advanced_Label => ResourceManager.GetString("RuleBody_Advanced_Label", Culture) ?? string.Empty;

        public static string RuleBody_Back_Tooltip => ResourceManager.GetString("RuleBody_Back_Tooltip", Culture) ?? string.Empty;

        public static string RuleBody_CoDisplay_Label => ResourceManager.GetString("RuleBody_CoDisplay_Label", Culture) ?? string.Empty;

        public static string RuleBody_Color_Label => ResourceManager.GetString("RuleBody_Color_Label", Culture) ?? string.Empty;

        public static string RuleBody_Condition_Title => ResourceManager.GetString("RuleBody_Condition_Title", Culture) ?? string.Empty;

        public static string RuleBody_CustomColor_Label => ResourceManager.GetString("RuleBody_CustomColor_Label", Culture) ?? string.Empty;

        public static string RuleBody_Delete_Button => ResourceManager.GetString("RuleBody_Delete_Button", Culture) ?? string.Empty;

        public static string RuleBody_Display_Eyebrow => ResourceManager.GetString("RuleBody_Display_Eyebrow", Culture) ?? string.Empty;

        public static string RuleBody_Duplicate_Button => ResourceManager.GetString("RuleBody_Duplicate_Button", Culture) ?? string.Empty;

        public static string RuleBody_EditCondition_Button => ResourceManager.GetString("RuleBody_EditCondition_Button", Culture) ?? string.Empty;

        public static string RuleBody_Effect_Eyebrow => ResourceManager.GetString("RuleBody_Effect_Eyebrow", Culture) ?? string.Empty;

        public static string RuleBody_FlashPeriodOff_Placeholder => ResourceManager.GetString("RuleBody_FlashPeriodOff_Placeholder", Culture) ?? string.Empty;

        public static string RuleBody_FlashPeriod_Label => ResourceManager.GetString("RuleBody_FlashPeriod_Label", Culture) ?? string.Empty;

        public static string RuleBody_Light_Label => ResourceManager.GetString("RuleBody_Light_Label", Culture) ?? string.Empty;

        public static string RuleBody_MaxDisplay_Label => ResourceManager.GetString("RuleBody_MaxDisplay_Label", Culture) ?? string.Empty;

        public static string RuleBody_MetNow_Label => ResourceManager.GetString("RuleBody_MetNow_Label", Culture) ?? string.Empty;

        /// <summary>
        /// The unit text is returned exactly as stored, including any leading or trailing spaces,
        /// because neither GetString nor the empty fallback trims it. Spacing between a number and
        /// this unit comes from the entry itself or from the caller.
        /// </summary>
        public static string RuleBody_Milliseconds_Unit => ResourceManager.GetString("RuleBody_Milliseconds_Unit", Culture) ?? string.Empty;

        public static string RuleBody_MoveToSection_Button => ResourceManager.GetString("RuleBody_MoveToSection_Button", Culture) ?? string.Empty;

        public static string RuleBody_Name_Label => ResourceManager.GetString("RuleBody_Name_Label", Culture) ?? string.Empty;

        public static string RuleBody_NewSection_MenuItem => ResourceManager.GetString("RuleBody_NewSection_MenuItem", Culture) ?? string.Empty;

        public static string RuleBody_NotMetNow_Label => ResourceManager.GetString("RuleBody_NotMetNow_Label", Culture) ?? string.Empty;

        public static string RuleBody_Priority_Label => ResourceManager.GetString("RuleBody_Priority_Label", Culture) ?? string.Empty;

        public static string RuleBody_Redisplay_Label => ResourceManager.GetString("RuleBody_Redisplay_Label", Culture) ?? string.Empty;

        public static string RuleBody_Reset_Button => ResourceManager.GetString("RuleBody_Reset_Button", Culture) ?? string.Empty;

        public static string RuleBody_Show_Label => ResourceManager.GetString("RuleBody_Show_Label", Culture) ?? string.Empty;

        public static string RuleBody_When_Label => ResourceManager.GetString("RuleBody_When_Label", Culture) ?? string.Empty;

        public static string RuleCard_ActiveBadge_Tooltip => ResourceManager.GetString("RuleCard_ActiveBadge_Tooltip", Culture) ?? string.Empty;

        public static string RuleCard_AddGroup_Label => ResourceManager.GetString("RuleCard_AddGroup_Label", Culture) ?? string.Empty;

        public static string RuleCard_Badge_Platform => ResourceManager.GetString("RuleCard_Badge_Platform", Culture) ?? string.Empty;

        public static string RuleCard_Badge_Rule => ResourceManager.GetString("RuleCard_Badge_Rule", Culture) ?? string.Empty;

        public static string RuleCard_Badge_Sidebar => ResourceManager.GetString("RuleCard_Badge_Sidebar", Culture) ?? string.Empty;

        public static string RuleCard_Collapse_Tooltip => ResourceManager.GetString("RuleCard_Collapse_Tooltip", Culture) ?? string.Empty;

        /// <summary>
        /// Each ConditionFragment property returns one fragment on its own. This class does not
        /// join fragments with the joiner or prefix entries below, so no combined sentence is built
        /// here.
        /// </summary>
        public static string RuleCard_ConditionFragment_Between => ResourceManager.GetString("RuleCard_ConditionFragment_Between", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_Changed => ResourceManager.GetString("RuleCard_ConditionFragment_Changed", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_ChangedByMoreThan => ResourceManager.GetString("RuleCard_ConditionFragment_ChangedByMoreThan", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_Contains => ResourceManager.GetString("RuleCard_ConditionFragment_Contains", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_EndsWith => ResourceManager.GetString("RuleCard_ConditionFragment_EndsWith", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_Equals => ResourceManager.GetString("RuleCard_ConditionFragment_Equals", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_GreaterOrEqual => ResourceManager.GetString("RuleCard_ConditionFragment_GreaterOrEqual", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_GreaterThan => ResourceManager.GetString("RuleCard_ConditionFragment_GreaterThan", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_IsNotNull => ResourceManager.GetString("RuleCard_ConditionFragment_IsNotNull", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_IsNull => ResourceManager.GetString("RuleCard_ConditionFragment_IsNull", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_IsOff => ResourceManager.GetString("RuleCard_ConditionFragment_IsOff", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_IsOn => ResourceManager.GetString("RuleCard_ConditionFragment_IsOn", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_LessOrEqual => ResourceManager.GetString("RuleCard_ConditionFragment_LessOrEqual", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_LessThan => ResourceManager.GetString("RuleCard_ConditionFragment_LessThan", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_Not => ResourceManager.GetString("RuleCard_ConditionFragment_Not", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_NotEquals => ResourceManager.GetString("RuleCard_ConditionFragment_NotEquals", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_Outside => ResourceManager.GetString("RuleCard_ConditionFragment_Outside", Culture) ?? string.Empty;

        public static string RuleCard_ConditionFragment_StartsWith => ResourceManager.GetString("RuleCard_ConditionFragment_StartsWith", Culture) ?? string.Empty;

        /// <summary>
        /// The three joiner keys and the four prefix keys after them are independent entries.
        /// Reading one never loads or checks the others, and a missing one returns an empty string
        /// on its own.
        /// </summary>
        public static string RuleCard_ConditionJoiner_And => ResourceManager.GetString("RuleCard_ConditionJoiner_And", Culture) ?? string.Empty;

        public static string RuleCard_ConditionJoiner_Nor => ResourceManager.GetString("RuleCard_ConditionJoiner_Nor", Culture) ?? string.Empty;

        public static string RuleCard_ConditionJoiner_Or => ResourceManager.GetString("RuleCard_ConditionJoiner_Or", Culture) ?? string.Empty;

        public static string RuleCard_ConditionPrefix_Both => ResourceManager.GetString("RuleCard_ConditionPrefix_Both", Culture) ?? string.Empty;

        public static string RuleCard_ConditionPrefix_Either => ResourceManager.GetString("RuleCard_ConditionPrefix_Either", Culture) ?? string.Empty;

        public static string RuleCard_ConditionPrefix_Neither => ResourceManager.GetString("RuleCard_ConditionPrefix_Neither", Culture) ?? string.Empty;

        public static string RuleCard_ConditionPrefix_NotBoth => ResourceManager.GetString("RuleCard_ConditionPrefix_NotBoth", Culture) ?? string.Empty;

        public static string RuleCard_ConditionSummary_Always => ResourceManager.GetString("RuleCard_ConditionSummary_Always", Culture) ?? string.Empty;

        public static string RuleCard_ConditionSummary_NeedsValue => ResourceManager.GetString("RuleCard_ConditionSummary_NeedsValue", Culture) ?? string.Empty;

        public static string RuleCard_ConditionSummary_NoProperty => ResourceManager.GetString("RuleCard_ConditionSummary_NoProperty", Culture) ?? string.Empty;

        public static string RuleCard_Connector_When => ResourceManager.GetString("RuleCard_Connector_When", Culture) ?? string.Empty;

        public static string RuleCard_Connector_While => ResourceManager.GetString("RuleCard_Connector_While", Culture) ?? string.Empty;

        public static string RuleCard_Delete_Tooltip => ResourceManager.GetString("RuleCard_Delete_Tooltip", Culture) ?? string.Empty;

        public static string RuleCard_DoneEditingCondition_Tooltip => ResourceManager.GetString("RuleCard_DoneEditingCondition_Tooltip", Culture) ?? string.Empty;

        public static string RuleCard_Duplicate_Tooltip => ResourceManager.GetString("RuleCard_Duplicate_Tooltip", Culture) ?? string.Empty;

        public static string RuleCard_EditCondition_Tooltip => ResourceManager.GetString("RuleCard_EditCondition_Tooltip", Culture) ?? string.Empty;

        public static string RuleCard_Expand_Tooltip => ResourceManager.GetString("RuleCard_Expand_Tooltip", Culture) ?? string.Empty;

        public static string RuleCard_IndividualLeds_Hint => ResourceManager.GetString("RuleCard_IndividualLeds_Hint", Culture) ?? string.Empty;

        public static string RuleCard_NewRule_Placeholder => ResourceManager.GetString("RuleCard_NewRule_Placeholder", Culture) ?? string.Empty;

        public static string RuleCard_NoGroupsTargeted_Hint => ResourceManager.GetString("RuleCard_NoGroupsTargeted_Hint", Culture) ?? string.Empty;

        public static string RuleCard_PlatformBadge_Tooltip => ResourceManager.GetString("RuleCard_PlatformBadge_Tooltip", Culture) ?? string.Empty;

        public static string RuleCard_RemoveTargetGroup_Tooltip => ResourceManager.GetString("RuleCard_RemoveTargetGroup_Tooltip", Culture) ?? string.Empty;

        public static string RuleCard_Set_Label => ResourceManager.GetString("RuleCard_Set_Label", Culture) ?? string.Empty;

        public static string RuleCard_SidebarBadge_Tooltip => ResourceManager.GetString("RuleCard_SidebarBadge_Tooltip", Culture) ?? string.Empty;

        public static string RuleCard_SidebarOwned_Tooltip => ResourceManager.GetString("RuleCard_SidebarOwned_Tooltip", Culture) ?? string.Empty;

        public static string RuleCard_TargetClusterOrGroup_Error => ResourceManager.GetString("RuleCard_TargetClusterOrGroup_Error", Culture) ?? string.Empty;

        public static string RuleCard_Target_Label => ResourceManager.GetString("RuleCard_Target_Label", Culture) ?? string.Empty;

        /// <summary>
        /// Each toggle has separate _On and _Off keys rather than one format entry. No property
        /// here takes a bool, so the caller picks the property that matches the state.
        /// </summary>
        public static string RuleCard_Toggle_AbsActive_Off => ResourceManager.GetString("RuleCard_Toggle_AbsActive_Off", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_AbsActive_On => ResourceManager.GetString("RuleCard_Toggle_AbsActive_On", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_AbsEnabled_Off => ResourceManager.GetString("RuleCard_Toggle_AbsEnabled_Off", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_AbsEnabled_On => ResourceManager.GetString("RuleCard_Toggle_AbsEnabled_On", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_DrsActive_Off => ResourceManager.GetString("RuleCard_Toggle_DrsActive_Off", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_DrsActive_On => ResourceManager.GetString("RuleCard_Toggle_DrsActive_On", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_DrsAvailable_Off => ResourceManager.GetString("RuleCard_Toggle_DrsAvailable_Off", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_DrsAvailable_On => ResourceManager.GetString("RuleCard_Toggle_DrsAvailable_On", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_InPitLane_Off => ResourceManager.GetString("RuleCard_Toggle_InPitLane_Off", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_InPitLane_On => ResourceManager.GetString("RuleCard_Toggle_InPitLane_On", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_LowFuelWarning_Off => ResourceManager.GetString("RuleCard_Toggle_LowFuelWarning_Off", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_LowFuelWarning_On => ResourceManager.GetString("RuleCard_Toggle_LowFuelWarning_On", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_PitLimiterActive_Off => ResourceManager.GetString("RuleCard_Toggle_PitLimiterActive_Off", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_PitLimiterActive_On => ResourceManager.GetString("RuleCard_Toggle_PitLimiterActive_On", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_SpotterCarLeft_Off => ResourceManager.GetString("RuleCard_Toggle_SpotterCarLeft_Off", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_SpotterCarLeft_On => ResourceManager.GetString("RuleCard_Toggle_SpotterCarLeft_On", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_SpotterCarRight_Off => ResourceManager.GetString("RuleCard_Toggle_SpotterCarRight_Off", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_SpotterCarRight_On => ResourceManager.GetString("RuleCard_Toggle_SpotterCarRight_On", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_TractionControlActive_Off => ResourceManager.GetString("RuleCard_Toggle_TractionControlActive_Off", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_TractionControlActive_On => ResourceManager.GetString("RuleCard_Toggle_TractionControlActive_On", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_TractionControlEnabled_Off => ResourceManager.GetString("RuleCard_Toggle_TractionControlEnabled_Off", Culture) ?? string.Empty;

        public static string RuleCard_Toggle_TractionControlEnabled_On => ResourceManager.GetString("RuleCard_Toggle_TractionControlEnabled_On", Culture) ?? string.Empty;

        public static string RuleCard_UnavailableField_AutomationName => ResourceManager.GetString("RuleCard_UnavailableField_AutomationName", Culture) ?? string.Empty;

        public static string RuleCard_UnavailableField_Badge => ResourceManager.GetString("RuleCard_UnavailableField_Badge", Culture) ?? string.Empty;

        public static string RuleCard_UnavailableField_Tooltip => ResourceManager.GetString("RuleCard_UnavailableField_Tooltip", Culture) ?? string.Empty;

        public static string RuleCard_UnsupportedEffect_Message => ResourceManager.GetString("RuleCard_UnsupportedEffect_Message", Culture) ?? string.Empty;

        /// <summary>
        /// The Verb keys are not tied in code to the EffectType keys above. Changing or removing an
        /// EffectType entry leaves every verb text as it was.
        /// </summary>
        public static string RuleCard_Verb_AlternatesTwoColors => ResourceManager.GetString("RuleCard_Verb_AlternatesTwoColors", Culture) ?? string.Empty;

        public static string RuleCard_Verb_Flashes => ResourceManager.GetString("RuleCard_Verb_Flashes", Culture) ?? string.Empty;

        public static string RuleCard_Verb_Lights => ResourceManager.GetString("RuleCard_Verb_Lights", Culture) ?? string.Empty;

        public static string RuleCard_Verb_Pulses => ResourceManager.GetString("RuleCard_Verb_Pulses", Culture) ?? string.Empty;

        public static string RuleCard_Verb_ShowsEngineSpeed => ResourceManager.GetString("RuleCard_Verb_ShowsEngineSpeed", Culture) ?? string.Empty;

        public static string RuleCard_Verb_ShowsGradient => ResourceManager.GetString("RuleCard_Verb_ShowsGradient", Culture) ?? string.Empty;

        public static string RuleCard_Verb_ShowsRaceFlagColors => ResourceManager.GetString("RuleCard_Verb_ShowsRaceFlagColors", Culture) ?? string.Empty;

        public static string RuleCard_Verb_ShowsTheGear => ResourceManager.GetString("RuleCard_Verb_ShowsTheGear", Culture) ?? string.Empty;

        public static string RuleCard_WhenSentence_Format => ResourceManager.GetString("RuleCard_WhenSentence_Format", Culture) ?? string.Empty;

        public static string RuleCard_When_AllTheTime => ResourceManager.GetString("RuleCard_When_AllTheTime", Culture) ?? string.Empty;

        public static string RuleCard_When_AlwaysFlashing => ResourceManager.GetString("RuleCard_When_AlwaysFlashing", Culture) ?? string.Empty;

        public static string RuleCard_When_AlwaysLit => ResourceManager.GetString("RuleCard_When_AlwaysLit", Culture) ?? string.Empty;

        public static string RuleCard_When_Label => ResourceManager.GetString("RuleCard_When_Label", Culture) ?? string.Empty;

        /// <summary>
        /// RuleList, RuleRow, RuleTargetKind and every other family go through the one manager and
        /// its single base name. A mismatch in that literal breaks lookups for all of them
        /// together, not for one family alone.
        /// </summary>
        public static string RuleList_AddBlankRule_Label => ResourceManager.GetString("RuleList_AddBlankRule_Label", Culture) ?? string.Empty;

        public static string RuleList_AddFromTemplate_Label => ResourceManager.GetString("RuleList_AddFromTemplate_Label", Culture) ?? string.Empty;

        public static string RuleList_AddRule_Label => ResourceManager.GetString("RuleList_AddRule_Label", Culture) ?? string.Empty;

        public static string RuleList_CollapseAll_Tooltip => ResourceManager.GetString("RuleList_CollapseAll_Tooltip", Culture) ?? string.Empty;

        public static string RuleList_ExpandAll_Tooltip => ResourceManager.GetString("RuleList_ExpandAll_Tooltip", Culture) ?? string.Empty;

        public static string RuleList_FilterBySelection_Label => ResourceManager.GetString("RuleList_FilterBySelection_Label", Culture) ?? string.Empty;

        public static string RuleList_Header => ResourceManager.GetString("RuleList_Header", Culture) ?? string.Empty;

        public static string RuleList_InsertRules_Label => ResourceManager.GetString("RuleList_InsertRules_Label", Culture) ?? string.Empty;

        public static string RuleList_More_Tooltip => ResourceManager.GetString("RuleList_More_Tooltip", Culture) ?? string.Empty;

        public static string RuleList_NewSection_Label => ResourceManager.GetString("RuleList_NewSection_Label", Culture) ?? string.Empty;

        public static string RuleList_NoMatches_Button => ResourceManager.GetString("RuleList_NoMatches_Button", Culture) ?? string.Empty;

        public static string RuleList_NoMatches_Description => ResourceManager.GetString("RuleList_NoMatches_Description", Culture) ?? string.Empty;

        public static string RuleList_NoMatches_Title => ResourceManager.GetString("RuleList_NoMatches_Title", Culture) ?? string.Empty;

        public static string RuleList_NoRules_Button => ResourceManager.GetString("RuleList_NoRules_Button", Culture) ?? string.Empty;

        public static string RuleList_NoRules_Description => ResourceManager.GetString("RuleList_NoRules_Description", Culture) ?? string.Empty;

        public static string RuleList_NoRules_Title => ResourceManager.GetString("RuleList_NoRules_Title", Culture) ?? string.Empty;

        public static string RuleList_Search_Placeholder => ResourceManager.GetString("RuleList_Search_Placeholder", Culture) ?? string.Empty;

        public static string RuleList_SelectedGroups_Label => ResourceManager.GetString("RuleList_SelectedGroups_Label", Culture) ?? string.Empty;

        public static string RuleList_ShareRules_Label => ResourceManager.GetString("RuleList_ShareRules_Label", Culture) ?? string.Empty;

        public static string RuleList_Subtitle => ResourceManager.GetString("RuleList_Subtitle", Culture) ?? string.Empty;

        public static string RuleRow_Edited_Label => ResourceManager.GetString("RuleRow_Edited_Label", Culture) ?? string.Empty;

        public static string RuleRow_Enabled_AutomationName => ResourceManager.GetString("RuleRow_Enabled_AutomationName", Culture) ?? string.Empty;

        public static string RuleRow_Locked_Tooltip => ResourceManager.GetString("RuleRow_Locked_Tooltip", Culture) ?? string.Empty;

        public static string RuleRow_New_Label => ResourceManager.GetString("RuleRow_New_Label", Culture) ?? string.Empty;

        public static string RuleRow_NotReported_Label => ResourceManager.GetString("RuleRow_NotReported_Label", Culture) ?? string.Empty;

        public static string RuleRow_OnNow_Label => ResourceManager.GetString("RuleRow_OnNow_Label", Culture) ?? string.Empty;

        public static string RuleTargetKind_ByRole => ResourceManager.GetString("RuleTargetKind_ByRole", Culture) ?? string.Empty;

        public static string RuleTargetKind_Cluster => ResourceManager.GetString("RuleTargetKind_Cluster", Culture) ?? string.Empty;

        public static string RuleTargetKind_Group => ResourceManager.GetString("RuleTargetKind_Group", Culture) ?? string.Empty;

        public static string RuleTargetKind_Selection => ResourceManager.GetString("RuleTargetKind_Selection", Culture) ?? string.Empty;

        public static string RuleTargetKind_WholeDevice => ResourceManager.GetString("RuleTargetKind_WholeDevice", Culture) ?? string.Empty;

        public static string Section_AddRuleHere_Label => ResourceManager.GetString("Section_AddRuleHere_Label", Culture) ?? string.Empty;

        public static string Section_AddRule_Tooltip => ResourceManager.GetString("Section_AddRule_Tooltip", Culture) ?? string.Empty;

        public static string Section_CollapseAll_Label => ResourceManager.GetString("Section_CollapseAll_Label", Culture) ?? string.Empty;

        /// <summary>
        /// Singular and plural texts are two keys. This class applies no counting or plural rule,
        /// so for a count of 1 or 5 the caller chooses between Section_Count_One and
        /// Section_Count_Many.
        /// </summary>
        public static string Section_Count_Many => ResourceManager.GetString("Section_Count_Many", Culture) ?? string.Empty;

        public static string Section_Count_One => ResourceManager.GetString("Section_Count_One", Culture) ?? string.Empty;

        public static string Section_Delete_Hint => ResourceManager.GetString("Section_Delete_Hint", Culture) ?? string.Empty;

        public static string Section_Delete_Label => ResourceManager.GetString("Section_Delete_Label", Culture) ?? string.Empty;

        public static string Section_Empty_Hint => ResourceManager.GetString("Section_Empty_Hint", Culture) ?? string.Empty;

        public static string Section_MoveDown_Label => ResourceManager.GetString("Section_MoveDown_Label", Culture) ?? string.Empty;

        public static string Section_MoveUp_Label => ResourceManager.GetString("Section_MoveUp_Label", Culture) ?? string.Empty;

        public static string Section_Name_AutomationName => ResourceManager.GetString("Section_Name_AutomationName", Culture) ?? string.Empty;

        /// <summary>
        /// The value of a Name key depends on Culture like any other text. Two reads under
        /// different cultures can return different strings for the same key.
        /// </summary>
        public static string Section_NewSection_Name => ResourceManager.GetString("Section_NewSection_Name", Culture) ?? string.Empty;

        public static string Section_Options_Tooltip => ResourceManager.GetString("Section_Options_Tooltip", Culture) ?? string.Empty;

        public static string Section_Rename_Label => ResourceManager.GetString("Section_Rename_Label", Culture) ?? string.Empty;

        public static string Section_Share_Label => ResourceManager.GetString("Section_Share_Label", Culture) ?? string.Empty;

        public static string Section_Sidebar_Name => ResourceManager.GetString("Section_Sidebar_Name", Culture) ?? string.Empty;

        public static string Section_Sidebar_Subtitle => ResourceManager.GetString("Section_Sidebar_Subtitle", Culture) ?? string.Empty;

        public static string Section_Ungrouped_Name => ResourceManager.GetString("Section_Ungrouped_Name", Culture) ?? string.Empty;

        public static string Sidebar_ColorMode_AutomationName => ResourceManager.GetString("Sidebar_ColorMode_AutomationName", Culture) ?? string.Empty;

        public static string Sidebar_Footer_TelemetryNote => ResourceManager.GetString("Sidebar_Footer_TelemetryNote", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Description => ResourceManager.GetString("Sidebar_Gradient_Description", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Direction_AngleField_AutomationName => ResourceManager.GetString("Sidebar_Gradient_Direction_AngleField_AutomationName", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Direction_DegreeSuffix => ResourceManager.GetString("Sidebar_Gradient_Direction_DegreeSuffix", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Direction_Down => ResourceManager.GetString("Sidebar_Gradient_Direction_Down", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Direction_Label => ResourceManager.GetString("Sidebar_Gradient_Direction_Label", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Direction_Left => ResourceManager.GetString("Sidebar_Gradient_Direction_Left", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Direction_Right => ResourceManager.GetString("Sidebar_Gradient_Direction_Right", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Direction_Up => ResourceManager.GetString("Sidebar_Gradient_Direction_Up", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_MiddleStop_Toggle => ResourceManager.GetString("Sidebar_Gradient_MiddleStop_Toggle", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_PercentSuffix => ResourceManager.GetString("Sidebar_Gradient_PercentSuffix", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Restore => ResourceManager.GetString("Sidebar_Gradient_Restore", Culture) ?? string.Empty;

        /// <summary>
        /// Sidebar keys ending in AutomationNameFormat hold format text even though they lack the
        /// _Format suffix. Like the _Format keys, they come back unfilled.
        /// </summary>
        public static string Sidebar_Gradient_StopChip_AutomationNameFormat => ResourceManager.GetString("Sidebar_Gradient_StopChip_AutomationNameFormat", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_StopColor_AutomationNameFormat => ResourceManager.GetString("Sidebar_Gradient_StopColor_AutomationNameFormat", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_StopPercent_AutomationNameFormat => ResourceManager.GetString("Sidebar_Gradient_StopPercent_AutomationNameFormat", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Stop_End => ResourceManager.GetString("Sidebar_Gradient_Stop_End", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Stop_Middle => ResourceManager.GetString("Sidebar_Gradient_Stop_Middle", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Stop_Start => ResourceManager.GetString("Sidebar_Gradient_Stop_Start", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Strip_AutomationName => ResourceManager.GetString("Sidebar_Gradient_Strip_AutomationName", Culture) ?? string.Empty;

        public static string Sidebar_Gradient_Title => ResourceManager.GetString("Sidebar_Gradient_Title", Culture) ?? string.Empty;

        public static string Sidebar_GradientsTab => ResourceManager.GetString("Sidebar_GradientsTab", Culture) ?? string.Empty;

        public static string Sidebar_GroupSelection_Clear => ResourceManager.GetString("Sidebar_GroupSelection_Clear", Culture) ?? string.Empty;

        public static string Sidebar_GroupSelection_Description => ResourceManager.GetString("Sidebar_GroupSelection_Description", Culture) ?? string.Empty;

        public static string Sidebar_GroupSelection_ManyGroups => ResourceManager.GetString("Sidebar_GroupSelection_ManyGroups", Culture) ?? string.Empty;

        public static string Sidebar_GroupSelection_OneGroup => ResourceManager.GetString("Sidebar_GroupSelection_OneGroup", Culture) ?? string.Empty;

        public static string Sidebar_Groups_Heading => ResourceManager.GetString("Sidebar_Groups_Heading", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_Delete => ResourceManager.GetString("Sidebar_SavedPresets_Delete", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_Description => ResourceManager.GetString("Sidebar_SavedPresets_Description", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_GradientName => ResourceManager.GetString("Sidebar_SavedPresets_GradientName", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_GradientSaved => ResourceManager.GetString("Sidebar_SavedPresets_GradientSaved", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_Heading => ResourceManager.GetString("Sidebar_SavedPresets_Heading", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_Import => ResourceManager.GetString("Sidebar_SavedPresets_Import", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_ImportNoColorway => ResourceManager.GetString("Sidebar_SavedPresets_ImportNoColorway", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_Imported => ResourceManager.GetString("Sidebar_SavedPresets_Imported", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_Load => ResourceManager.GetString("Sidebar_SavedPresets_Load", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_NameAutomationName => ResourceManager.GetString("Sidebar_SavedPresets_NameAutomationName", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_Rename => ResourceManager.GetString("Sidebar_SavedPresets_Rename", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_SaveGradient => ResourceManager.GetString("Sidebar_SavedPresets_SaveGradient", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_SaveSolid => ResourceManager.GetString("Sidebar_SavedPresets_SaveSolid", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_Share => ResourceManager.GetString("Sidebar_SavedPresets_Share", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_SolidName => ResourceManager.GetString("Sidebar_SavedPresets_SolidName", Culture) ?? string.Empty;

        public static string Sidebar_SavedPresets_SolidSaved => ResourceManager.GetString("Sidebar_SavedPresets_SolidSaved", Culture) ?? string.Empty;

        public static string Sidebar_SolidsTab => ResourceManager.GetString("Sidebar_SolidsTab", Culture) ?? string.Empty;

        public static string Sidebar_Solids_LivePreview => ResourceManager.GetString("Sidebar_Solids_LivePreview", Culture) ?? string.Empty;

        public static string Sidebar_Solids_MultipleColors => ResourceManager.GetString("Sidebar_Solids_MultipleColors", Culture) ?? string.Empty;

        public static string Sidebar_Solids_SelectedColor => ResourceManager.GetString("Sidebar_Solids_SelectedColor", Culture) ?? string.Empty;

        public static string Sidebar_Solids_SelectedGroups => ResourceManager.GetString("Sidebar_Solids_SelectedGroups", Culture) ?? string.Empty;

        public static string Sidebar_UltraLinkBaseColorHint_Message => ResourceManager.GetString("Sidebar_UltraLinkBaseColorHint_Message", Culture) ?? string.Empty;

        public static string Sidebar_UltraLinkBaseColorHint_MixedMessage => ResourceManager.GetString("Sidebar_UltraLinkBaseColorHint_MixedMessage", Culture) ?? string.Empty;

        public static string Sidebar_UltraLinkBaseColorHint_Title => ResourceManager.GetString("Sidebar_UltraLinkBaseColorHint_Title", Culture) ?? string.Empty;

        /// <summary>
        /// LoadFailed and SaveFailed return text only; they signal nothing and are read like every
        /// other entry. Reading them never throws because their own key is missing, only when the
        /// resources themselves cannot be found.
        /// </summary>
        public static string UltraLinkLighting_Badge => ResourceManager.GetString("UltraLinkLighting_Badge", Culture) ?? string.Empty;

        public static string UltraLinkLighting_Busy => ResourceManager.GetString("UltraLinkLighting_Busy", Culture) ?? string.Empty;

        public static string UltraLinkLighting_Configure => ResourceManager.GetString("UltraLinkLighting_Configure", Culture) ?? string.Empty;

        public static string UltraLinkLighting_Description => ResourceManager.GetString("UltraLinkLighting_Description", Culture) ?? string.Empty;

        public static string UltraLinkLighting_EnableLabel => ResourceManager.GetString("UltraLinkLighting_EnableLabel", Culture) ?? string.Empty;

        public static string UltraLinkLighting_LoadFailed => ResourceManager.GetString("UltraLinkLighting_LoadFailed", Culture) ?? string.Empty;

        public static string UltraLinkLighting_Name => ResourceManager.GetString("UltraLinkLighting_Name", Culture) ?? string.Empty;

        public static string UltraLinkLighting_SaveFailed => ResourceManager.GetString("UltraLinkLighting_SaveFailed", Culture) ?? string.Empty;

        public static string UltraLinkLighting_Settings => ResourceManager.GetString("UltraLinkLighting_Settings", Culture) ?? string.Empty;

        public static string UltraLinkLighting_Summary => ResourceManager.GetString("UltraLinkLighting_Summary", Culture) ?? string.Empty;

        public static string Where_Label => ResourceManager.GetString("Where_Label", Culture) ?? string.Empty;

        public static string Where_PickHint => ResourceManager.GetString("Where_PickHint", Culture) ?? string.Empty;

        /// <summary>
        /// This key, like all the others, is looked up only in the resource sets for the manager's
        /// single base name along the active culture chain. Entries stored under other base names
        /// in the same assembly are never consulted.
        /// </summary>
        public static string Where_ProtectedGroups_Hint => ResourceManager.GetString("Where_ProtectedGroups_Hint", Culture) ?? string.Empty;

        public static string Where_TargetDetail_Button => ResourceManager.GetString("Where_TargetDetail_Button", Culture) ?? string.Empty;

        public static string Where_UseWheelSelection_Button => ResourceManager.GetString("Where_UseWheelSelection_Button", Culture) ?? string.Empty;

        public static string Where_WholeWheel => ResourceManager.GetString("Where_WholeWheel", Culture) ?? string.Empty;
    }
}
