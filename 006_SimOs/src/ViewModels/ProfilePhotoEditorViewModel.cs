using System;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Services.Account;

namespace SimOs.ViewModels;

/// <summary>
/// The non-destructive editor over one chosen profile photograph.
/// </summary>
/// <remarks>
/// The crop is <em>one square on the original image</em> — a point and an extent, both in source
/// pixels — not a transform baked into saved bytes. Nothing is encoded until <see cref="Render"/> is
/// called.
/// </remarks>
public sealed partial class ProfilePhotoEditorViewModel : ObservableObject
{
	/// <summary>
	/// The widest view: the crop spans the whole of the photograph's shorter side.
	/// </summary>
	public const double MinZoom = 1;

	/// <summary>
	/// The tightest view: the crop spans a quarter of the photograph's shorter side.
	/// </summary>
	public const double MaxZoom = 4;

	/// <summary>
	/// The crop centre in source pixels, kept by ClampCenter so that the square at the current zoom
	/// lies inside the image.
	/// </summary>
	private double _centerX;
	private double _centerY;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(Crop))]
	[NotifyPropertyChangedFor(nameof(Viewbox))]
	private double _zoom = MinZoom;

	public ProfilePhotoEditorViewModel(BitmapSource image)
	{
		this.Image = image ?? throw new ArgumentNullException(nameof(image));
		_centerX = image.PixelWidth / 2.0;
		_centerY = image.PixelHeight / 2.0;
	}

	public BitmapSource Image { get; }

	/// <summary>
	/// The square the avatar holds, on the original image. The avatar is square where a portrait need not
	/// be; a square cut off *any* source shape keeps its centre, so squeezing instead would stretch.
	/// </summary>
	public Int32Rect Crop
	{
		get
		{
			var side = this.Side;
			// At least one pixel, so a tiny image never yields an empty rectangle.
			var length = Math.Max(1, (int)Math.Round(side));
			// Rounding can push the edge one pixel out; the clamp pulls it back. Example: a 1000
			// by 600 image at zoom 2 gives a side of 300 and x from 0 to 700.
			var x = Math.Clamp((int)Math.Round(_centerX - (side / 2)), 0, this.Image.PixelWidth - length);
			var y = Math.Clamp((int)Math.Round(_centerY - (side / 2)), 0, this.Image.PixelHeight - length);

			return new Int32Rect(x, y, length, length);
		}
	}

	/// <summary>
	/// <see cref="Crop"/> as the fraction of the whole that it is — what a WPF <c>ImageBrush.Viewbox</c>
	/// takes. Zooming rebinds this and draws again, which is the entire of its cost.
	/// </summary>
	public Rect Viewbox
	{
		get
		{
			var crop = this.Crop;
			var width = (double)this.Image.PixelWidth;
			var height = (double)this.Image.PixelHeight;

			// Example: crop (200, 150, 300, 300) on a 1000 by 600 image gives (0.2, 0.25, 0.3,
			// 0.5).
			return new Rect(crop.X / width, crop.Y / height, crop.Width / width, crop.Height / height);
		}
	}

	private double Side => Math.Min(this.Image.PixelWidth, this.Image.PixelHeight) / this.Zoom;

	/// <summary>
	/// Moves the image in the viewport — a view-local delta, the way a drag reports one — keeping the
	/// crop inside the source.
	/// </summary>
	/// <remarks>
	/// The image moves with the finger, so the crop moves the other way; and a delta names a distance on
	/// the screen, which the crop, living in <em>source</em> pixels, does not share until
	/// <paramref name="viewportSize"/> scales it.
	/// </remarks>
	public void Pan(double deltaX, double deltaY, double viewportSize)
	{
		// A zero or negative viewport gives no scale, so the pan is ignored.
		if (viewportSize <= 0)
		{
			return;
		}

		var side = this.Side;
		// Source pixels per screen pixel. Example: a 300 pixel crop in a 150 pixel viewport moves
		// the centre 2 pixels per dragged pixel.
		var span = side / viewportSize;

		_centerX -= deltaX * span;
		_centerY -= deltaY * span;
		this.ClampCenter();
		// The centre fields are plain, so Crop and Viewbox must be raised by hand.
		this.OnPropertyChanged(nameof(this.Crop));
		this.OnPropertyChanged(nameof(this.Viewbox));
	}

	/// <summary>
	/// Encodes the crop.
	/// </summary>
	public byte[] Render() => ProfilePhoto.Encode(this.Image, this.Crop);

	partial void OnZoomChanged(double value)
	{
		// Non-finite values fall back to MinZoom. Setting Zoom again re-enters this method with a
		// legal value, which then clamps the centre.
		var clamped = Math.Clamp(double.IsFinite(value) ? value : MinZoom, MinZoom, MaxZoom);
		if (clamped != value)
		{
			this.Zoom = clamped;
			return;
		}

		/* The half-width shrinks with the zoom, and a centre that was legal can suddenly stand the
		   square off the photograph. */
		this.ClampCenter();
	}

	private void ClampCenter()
	{
		var half = this.Side / 2;
		_centerX = Math.Clamp(_centerX, half, this.Image.PixelWidth - half);
		_centerY = Math.Clamp(_centerY, half, this.Image.PixelHeight - half);
	}
}
