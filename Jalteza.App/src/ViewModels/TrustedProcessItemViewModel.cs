namespace Jalteza.App.ViewModels;

/// <summary>
/// A row of the trusted-programs panel.
/// </summary>
public sealed class TrustedProcessItemViewModel
{
    public TrustedProcessItemViewModel(string imagePath)
    {
        ImagePath = imagePath;
    }

    public string ImagePath { get; }
}
