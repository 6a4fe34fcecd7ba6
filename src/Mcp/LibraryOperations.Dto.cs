using MediaBrowser.Controller.Dto;
using MediaBrowser.Model.Querying;

namespace eMCPy.Mcp;

public sealed partial class LibraryOperations
{
    /// <summary>DTO-Umfang: Medienquellen/Streams, Bilder und Benutzerdaten nur auf Anforderung.</summary>
    internal static DtoOptions Options(bool media = false, bool images = false, bool userData = false) => new()
    {
        Fields = media ? [ItemFields.MediaSources, ItemFields.MediaStreams] : [],
        EnableImages = images,
        EnableUserData = userData
    };
}
