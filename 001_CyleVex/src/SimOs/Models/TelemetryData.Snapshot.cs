using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Models
{
    public sealed partial class TelemetryData : ObservableObject
    {
        [ObservableProperty] private float speed;
        [ObservableProperty] private string speedUnitOfMeasurement;
        [ObservableProperty] private int gear;
        [ObservableProperty] private float rpm;
        [ObservableProperty] private float maxRpm;
        [ObservableProperty] private float throttlePercentage;
        [ObservableProperty] private float brakePercentage;
        [ObservableProperty] private float clutchPercentage;
        [ObservableProperty] private float steeringAngle;
        [ObservableProperty] private float lateralAccel;
        [ObservableProperty] private float longitudinalAccel;
        [ObservableProperty] private float verticalAccel;
        [ObservableProperty] private float yawRate;
        [ObservableProperty] private float rollRate;
        [ObservableProperty] private float pitchRate;

        // Lifecycle: when true, OnPropertyChanging / OnPropertyChanged are no-ops.
        // Set only on the clone returned from Snapshot(); the original still fires
        // change events normally.
        private bool _isSnapshot;

        /// <summary>
        /// Returns a copy of this instance. The clone receives its own
        /// SectorTimes and BestSectorTimes arrays, plus its own Competitors
        /// payload via CompetitorSet.ToOwned(). The clone has its
        /// OnPropertyChanging/OnPropertyChanged suppressed so the property
        /// setter never raises change notifications for the snapshot.
        /// </summary>
        internal TelemetryData Snapshot()
        {
            // MemberwiseClone copies the event handler fields too, so the clone starts out with
            // the original's subscribers attached.
            var clone = (TelemetryData)this.MemberwiseClone();
            // This must come before the property assignments below, or their setters would raise
            // notifications from the clone.
            clone._isSnapshot = true;
            // Each array is cloned so that later element writes on the original do not show up in
            // the snapshot. A null array stays null.
            clone.SectorTimes = this.SectorTimes == null ? null : (TimeSpan[])this.SectorTimes.Clone();
            clone.BestSectorTimes = this.BestSectorTimes == null ? null : (TimeSpan[])this.BestSectorTimes.Clone();
            clone.Competitors = this.Competitors.ToOwned();
            return clone;
        }

        protected override void OnPropertyChanging(PropertyChangingEventArgs e)
        {
            // Without this check, a snapshot's setters would notify the original's subscribers,
            // because the clone shares their handlers.
            if (_isSnapshot) return;
            base.OnPropertyChanging(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_isSnapshot) return;
            base.OnPropertyChanged(e);
        }
    }
}
