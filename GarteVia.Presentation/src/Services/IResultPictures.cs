namespace GarteVia.Presentation.Services;

/// <summary>Saving a result image, or giving it to the user.</summary>
public interface IResultPictures
{
    /// <summary>Writes the image to a file the user chose, and gives back where it went.</summary>
    Task<string?> SaveAsync(ResultPicture picture, string suggestedName);

    /// <summary>Places the image on the clipboard.</summary>
    bool Copy(ResultPicture picture);
}
