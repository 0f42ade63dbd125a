/*
 * Tracks one point-of-view hat on a joystick as five button view models (centre and four
 * directions) that a view can bind to. The constructor creates the five buttons and records which
 * joystick offset this indicator stands for, with a display name derived from that offset.
 * UpdateDirectionPressed clears every button and then marks exactly the one matching the reported
 * direction. Reset returns each button to its own reset state and then marks the centre button as
 * pressed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core;
using SimOs.Models.Enums;
using System.Collections.Generic;
using Vortice.DirectInput;

namespace SimOs.ViewModels;

public partial class PovIndicatorViewModel : ObservableObject
{
    /// <summary>
    /// Holds the same five instances as the button properties, so the loops in Reset and
    /// UpdateDirectionPressed reach the objects the view is bound to.
    /// </summary>
    private List<PovButtonIndicatorViewModel> _viewModelList;

    [ObservableProperty]
    private JoystickOffset updateTarget;

    [ObservableProperty]
    private bool hasBeenPressed;

    [ObservableProperty]
    private bool isPressed;

    [ObservableProperty]
    private string name;

	[ObservableProperty]
	private PovButtonIndicatorViewModel centerButton;

    [ObservableProperty]
    private PovButtonIndicatorViewModel upButton;

    [ObservableProperty]
    private PovButtonIndicatorViewModel rightButton;

    [ObservableProperty]
    private PovButtonIndicatorViewModel downButton;

    [ObservableProperty]
    private PovButtonIndicatorViewModel leftButton;
    #region Constructors

    public PovIndicatorViewModel() : this(JoystickOffset.PointOfViewControllers0)
    {
    }

    public PovIndicatorViewModel(JoystickOffset joystickOffset)
    {
        // SetupButtonViewModels replaces this empty list with the five buttons straight
        // afterwards.
        _viewModelList = new List<PovButtonIndicatorViewModel>();
		this.Name = Translate.ToDisplay(joystickOffset);
        this.UpdateTarget = joystickOffset;
        SetupButtonViewModels();
    }
    #endregion

    #region Public Methods

    public void Reset()
    {
		foreach(PovButtonIndicatorViewModel viewModel in _viewModelList)
        {
            viewModel.Reset();
		}
		// The hat at rest reads as Center, so the centre button ends up lit after a reset.
		UpdateDirectionPressed(PovDirection.Center);
	}



	public void UpdateDirectionPressed(PovDirection povDirection)
	{
		foreach(PovButtonIndicatorViewModel viewModel in _viewModelList)
		{
			// Clearing every button first means at most one button shows as pressed at a time.
			viewModel.IsPressed = false;
		}
		PovButtonIndicatorViewModel button = GetButtonForPovDirection(povDirection);
		if(button != null)
		{
			button.IsPressed = true;
		}
	}

	#endregion

	private PovButtonIndicatorViewModel GetButtonForPovDirection(PovDirection povDirection)
	{
		// Any value other than the four named directions falls through to the centre button.
		return povDirection switch
		{
			PovDirection.Up => this.UpButton,
			PovDirection.Right => this.RightButton,
			PovDirection.Down => this.DownButton,
			PovDirection.Left => this.LeftButton,
			_ => this.CenterButton
		};
	}

	private void SetupButtonViewModels()
	{
		//Initializing button View Models
		this.CenterButton = new PovButtonIndicatorViewModel(PovDirection.Center);
		this.UpButton = new PovButtonIndicatorViewModel(PovDirection.Up);
		this.RightButton = new PovButtonIndicatorViewModel(PovDirection.Right);
		this.DownButton = new PovButtonIndicatorViewModel(PovDirection.Down);
		this.LeftButton = new PovButtonIndicatorViewModel(PovDirection.Left);
		// If a button property is reassigned later, this list keeps the old instance until this
		// method runs again.
		_viewModelList = new List<PovButtonIndicatorViewModel> { this.CenterButton, this.UpButton, this.RightButton, this.DownButton, this.LeftButton };
	}
}
