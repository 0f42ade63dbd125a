using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SimOs.Resources.Strings;
using SimOs.ViewModels;
using SimOs.Views.Controls.Account;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.Services.Account;

/// <summary>A picked profile picture: the status of loading it and, once cropped, its JPEG bytes
/// (null when the person backed out).</summary>
public sealed record ProfilePhotoPick(ProfilePhotoLoadStatus Status, byte[]? Jpeg = null);

/// <summary>Reads, crops and writes profile pictures.</summary>
public static class ProfilePhoto
{
    public const long MaxFileBytes = 10L * 1024 * 1024;
    public const int MinSide = 128;
    public const int OutputSide = 512;

    /// <summary>The picture in the bytes, or null when they are not one.</summary>
    public static ImageSource? Decode(byte[] bytes)
    {
        try
        {
            return Load(bytes);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or IOException)
        {
            return null;
        }
    }

    /// <summary>Loads a picked file and checks it against the account's rules.</summary>
    public static (ProfilePhotoLoadStatus Status, BitmapSource? Image) Read(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".jpg" or ".jpeg" or ".png"))
            return (ProfilePhotoLoadStatus.UnsupportedType, null);
        try
        {
            if (new FileInfo(path).Length > MaxFileBytes)
                return (ProfilePhotoLoadStatus.TooLarge, null);
            BitmapSource image = Load(File.ReadAllBytes(path));
            if (Math.Min(image.PixelWidth, image.PixelHeight) < MinSide)
                return (ProfilePhotoLoadStatus.TooSmall, null);
            return (ProfilePhotoLoadStatus.Ok, image);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return (ProfilePhotoLoadStatus.Unreadable, null);
        }
    }

    /// <summary>The cropped square, scaled to at most <see cref="OutputSide"/> pixels, as JPEG.</summary>
    public static byte[] Encode(BitmapSource image, Int32Rect crop)
    {
        BitmapSource square = new CroppedBitmap(image, crop);
        if (crop.Width > OutputSide)
        {
            double scale = (double)OutputSide / crop.Width;
            square = new TransformedBitmap(square, new ScaleTransform(scale, scale));
        }

        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(BitmapFrame.Create(square));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private static BitmapSource Load(byte[] bytes)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}

/// <summary>Asks for a picture file, then lets the person choose the square to keep.</summary>
public sealed class ProfilePhotoPrompt : IProfilePhotoPrompt
{
    private readonly IContentDialogService _contentDialogService;

    public ProfilePhotoPrompt(IContentDialogService contentDialogService)
    {
        _contentDialogService = contentDialogService ?? throw new ArgumentNullException(nameof(contentDialogService));
    }

    /// <inheritdoc />
    public async Task<ProfilePhotoPick> PickAsync(CancellationToken cancellationToken)
    {
        var picker = new OpenFileDialog
        {
            Title = AccountStrings.Photo_PickerTitle,
            Filter = AccountStrings.Photo_PickerFilter,
        };
        if (picker.ShowDialog() != true)
            return new ProfilePhotoPick(ProfilePhotoLoadStatus.Ok);

        (ProfilePhotoLoadStatus status, BitmapSource? image) = ProfilePhoto.Read(picker.FileName);
        if (image is null)
            return new ProfilePhotoPick(status);

        var editor = new ProfilePhotoEditorViewModel(image);
        var dialog = new ContentDialog
        {
            Title = AccountStrings.Profile_ChangePhoto,
            Content = new ProfilePhotoEditorView { DataContext = editor },
            PrimaryButtonText = AccountStrings.Photo_Save,
            CloseButtonText = CommonStrings.Cancel,
            DefaultButton = ContentDialogButton.Primary,
        };
        ContentDialogResult result = await _contentDialogService.ShowAsync(dialog, cancellationToken);
        return result == ContentDialogResult.Primary
            ? new ProfilePhotoPick(ProfilePhotoLoadStatus.Ok, editor.Render())
            : new ProfilePhotoPick(ProfilePhotoLoadStatus.Ok);
    }
}
