namespace SimOs.Controls.Designer {
    /// <summary>Designer-draggable item with normalized (0,1) size.</summary>
    public interface IResizableDesignerItem : IDesignerItem {
        double NormalizedWidth { get; set; }
        double NormalizedHeight { get; set; }
        double MinNormalizedWidth { get; }
        double MinNormalizedHeight { get; }

        // Optional hints — items that don’t need them get sensible defaults.
        bool IsResizeClamped => false;
        /// <summary>
        /// Default origin offsets of 0 are used for items that do not override them.
        /// </summary>
        double OriginX => 0;
        double OriginY => 0;
        bool ShowsResizeHandles => true;
        bool LocksAspectRatio => false; // e.g. keep square
        /// <summary>
        /// False means the stored position is not the top-left corner; items stored as top-left in
        /// 0..1 set it to true.
        /// </summary>
        bool NormalizedPositionIsTopLeft => false; // for items stored as top-left in 0..1
    }
}
