using SimOs.Core.Installer;
using SimOs.Services.Library;
using SimOs.ViewModels.Library;

namespace SimOs.Services;

/// <summary>
/// Works out which guided parts of the first-time checklist a new wheel is missing and gets the
/// IDLE screens queued, so the person meets no missing-firmware wall and no hardware without its
/// own idle screens. Lives on the IDLE Screens page, so a New Wheel arriving on any other page is
/// ignored until it navigates in and sees the content again.
/// </summary>
public interface INewWheelSetup
{
    /// <summary>
    /// Starts watching for new wheels. A wheel that arrives while another page is open waits until
    /// the IDLE Screens page is visited.
    /// </summary>
    void Start();

    /// <summary>
    /// Marks one launch's setup complete, with the LED answer the person just gave. Declining the
    /// install is the person's business and the prompt is not asked again after a refusal; refusing
    /// the LED question is answering it, and the finished checklist does not come back to it.
    /// </summary>
    void CompleteFirstTimeSetup(LedSourceOnboardingAnswer answer);
}
