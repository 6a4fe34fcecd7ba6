// Stand-in for the Emby SDK's library model (MediaBrowser.Controller.Entities/Library/Dto/Providers/
// Drawing, MediaBrowser.Model.Entities/Dto/Querying/Configuration/Providers/Drawing/IO/Globalization).
// Only the members that the plug-in calls; the server stand-in fills and queries them.
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Drawing;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Querying;

namespace MediaBrowser.Controller.Entities
{
    public class BaseItem
    {
        public Guid Id { get; set; }
        public long InternalId { get; set; }
        public string? Name { get; set; }
        public string? MediaType { get; set; }
        public int? ProductionYear { get; set; }
        public float? CommunityRating { get; set; }
        public long? RunTimeTicks { get; set; }
        public string? Overview { get; set; }
        public string[] Genres { get; set; } = [];
        public string[] Studios { get; set; } = [];
        public string? OfficialRating { get; set; }
        public string? CustomRating { get; set; }
        public ProviderIdDictionary ProviderIds { get; set; } = new();
        public string? Path { get; set; }
        public DateTimeOffset DateCreated { get; set; }
        public DateTimeOffset DateModified { get; set; }
        public DateTimeOffset DateLastSaved { get; set; }
        public DateTimeOffset? PremiereDate { get; set; }
        public ItemImageInfo[] ImageInfos { get; set; } = [];
        public int? ParentIndexNumber { get; set; }
        public int? IndexNumber { get; set; }
        public MetadataFields[] LockedFields { get; set; } = [];
        public long ParentId { get; set; }
        public long SeriesId { get; set; }
        public bool IsVirtualItem { get; set; }
        /// <summary>The item's media versions, as the host's media probe found them.</summary>
        public List<MediaSourceInfo> MediaSources { get; set; } = new();

        public List<MediaStream> GetMediaStreams() => MediaSources.FirstOrDefault()?.MediaStreams ?? new List<MediaStream>();

        /// <summary>
        /// In this stub all three arguments are ignored and a copy of MediaSources is returned.
        /// Emby's server uses them to apply path substitution and fill chapters when asked.
        /// </summary>
        public List<MediaSourceInfo> GetMediaSources(bool enablePathSubstitution, bool fillChapters, LibraryOptions? libraryOptions)
            => MediaSources.ToList();

        /// <summary>The server's image endpoint for this image; index counts images of the same type.</summary>
        public string GetApiImageUrl(ItemImageInfo image, int imageIndex, ApiImageOptions options, string serverUrl)
        {
            var index = Array.FindAll(ImageInfos, i => i.Type == image.Type).ToList().IndexOf(image);
            var url = $"{serverUrl.TrimEnd('/')}/emby/Items/{InternalId}/Images/{image.Type}/{Math.Max(index, imageIndex)}";
            var query = new List<string>();
            if (options.MaxWidth.HasValue) query.Add("maxWidth=" + options.MaxWidth);
            if (options.MaxHeight.HasValue) query.Add("maxHeight=" + options.MaxHeight);
            return query.Count == 0 ? url : url + "?" + string.Join("&", query);
        }
    }

    public class Folder : BaseItem { }
    public class CollectionFolder : Folder { }
    public class Video : BaseItem { }
    public class MusicVideo : Video { }
    public class Photo : BaseItem { }

    public class User
    {
        public Guid Id { get; set; }
        public long InternalId { get; set; }
        public string? Name { get; set; }
    }

    public class UserItemData
    {
        public bool Played { get; set; }
    }

    public class ItemImageInfo
    {
        public ImageType Type { get; set; }
        public string? Path { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool IsLocalFile { get; set; }
    }

    public class ApiImageOptions
    {
        public int? MaxWidth { get; set; }
        public int? MaxHeight { get; set; }
    }

    public class InternalItemsQuery
    {
        public bool Recursive { get; set; }
        public string[] IncludeItemTypes { get; set; } = [];
        public long[] AncestorIds { get; set; } = [];
        public long[] ParentIds { get; set; } = [];
        public long[] SeriesIds { get; set; } = [];
        public long[] ItemIds { get; set; } = [];
        public string? SearchTerm { get; set; }
        public string[] Genres { get; set; } = [];
        public User? User { get; set; }
        public bool? IsPlayed { get; set; }
        public bool? IsVirtualItem { get; set; }
        public string[] VideoCodecs { get; set; } = [];
        public string[] AudioCodecs { get; set; } = [];
        public DateTimeOffset? MinEndDate { get; set; }
        public DateTimeOffset? MaxStartDate { get; set; }
        public bool IsNextUpQuery { get; set; }
        public (string, SortOrder)[] OrderBy { get; set; } = [];
        public int? StartIndex { get; set; }
        public int? Limit { get; set; }
        public int? RandomSeed { get; set; }
        public bool EnableTotalRecordCount { get; set; } = true;
        public bool GroupByPresentationUniqueKey { get; set; } = true;
        public MediaBrowser.Controller.Dto.DtoOptions? DtoOptions { get; set; }
    }
}

namespace MediaBrowser.Controller.Entities.Movies
{
    public class Movie : Video { }
}

namespace MediaBrowser.Controller.Entities.TV
{
    public class Series : Folder { }
    public class Season : Folder { }
    public class Episode : Video
    {
        public int? IndexNumberEnd { get; set; }
    }
}

namespace MediaBrowser.Controller.Entities.Audio
{
    public class Audio : BaseItem { }
    public class MusicAlbum : Folder { }
    public class MusicArtist : Folder { }
}

namespace MediaBrowser.Controller.Library
{
    public enum ItemUpdateType { None, MetadataImport, MetadataEdit, ImageUpdate }

    public interface ILibraryManager
    {
        QueryResult<BaseItem> GetItemsResult(InternalItemsQuery query);
        long[] GetInternalItemIds(InternalItemsQuery query);
        BaseItem? GetItemById(Guid id);
        BaseItem? GetItemById(long id);
        List<VirtualFolderInfo> GetVirtualFolders();
        QueryResult<CodecCount> GetVideoCodecs(InternalItemsQuery query, CancellationToken cancellationToken);
        QueryResult<CodecCount> GetAudioCodecs(InternalItemsQuery query, CancellationToken cancellationToken);
        void UpdateItem(BaseItem item, BaseItem? parent, ItemUpdateType updateReason);
        LibraryOptions GetLibraryOptions(BaseItem item);
    }

    public interface IUserManager
    {
        User[] GetUserList(UserQuery query);
        int GetUserCount(UserQuery query);
        User? GetUserById(Guid id);
    }

    public interface IUserDataManager
    {
        UserItemData GetUserData(User user, BaseItem item);
        void SaveUserData(User user, BaseItem item, UserItemData userData, UserDataSaveReason reason, CancellationToken cancellationToken);
    }
}

namespace MediaBrowser.Controller.Dto
{
    public class DtoOptions
    {
        public ItemFields[] Fields { get; set; } = [];
        public bool EnableImages { get; set; }
        public bool EnableUserData { get; set; }
    }

    public interface IDtoService
    {
        BaseItemDto[] GetBaseItemDtos(BaseItem[] items, DtoOptions options, User? user = null);
    }
}

namespace MediaBrowser.Controller.Providers
{
    using MediaBrowser.Model.IO;

    public enum MetadataRefreshMode { None, ValidationOnly, Default, FullRefresh }
    public enum RefreshPriority { High, Normal, Low }

    public class MetadataRefreshOptions
    {
        public MetadataRefreshOptions(IFileSystem fileSystem) { }
        public bool Recursive { get; set; }
        public MetadataRefreshMode MetadataRefreshMode { get; set; }
        public MetadataRefreshMode ImageRefreshMode { get; set; }
        public bool ReplaceAllMetadata { get; set; }
        public bool ReplaceAllImages { get; set; }
        public bool ReplaceThumbnailImages { get; set; }
        public bool EnableSubtitleDownloading { get; set; }
        public bool EnableThumbnailImageExtraction { get; set; }
    }

    public interface IProviderManager
    {
        Task<RemoteSearchResult[]> GetAllEpisodes(Series series, LibraryOptions libraryOptions, CancellationToken cancellationToken);
        void QueueRefresh(long itemId, MetadataRefreshOptions options, RefreshPriority priority);
        Tuple<long, MetadataRefreshOptions>[] GetRefreshQueue();
        double? GetRefreshProgress(long itemId);
    }
}

namespace MediaBrowser.Controller.Drawing
{
    public class ImageProcessingOptions
    {
        public BaseItem? Item { get; set; }
        public long ItemId { get; set; }
        public ItemImageInfo? Image { get; set; }
        public int ImageIndex { get; set; }
        public int? MaxWidth { get; set; }
        public int? MaxHeight { get; set; }
        public int Quality { get; set; }
        public bool RequiresAutoOrientation { get; set; }
        public ImageFormat[] SupportedOutputFormats { get; set; } = [];
    }

    public interface IImageProcessor
    {
        (ImageSize Size, bool FromHeader) GetImageSize(BaseItem item, ItemImageInfo image);
        Task ProcessImage(ImageProcessingOptions options, Stream toStream, CancellationToken cancellationToken);
    }
}

namespace MediaBrowser.Model.Entities
{
    public enum ImageType { Primary, Art, Backdrop, Banner, Logo, Thumb, Disc, Box, Screenshot, Menu, Chapter, BoxRear, Profile }
    public enum MediaStreamType { Audio, Video, Subtitle, EmbeddedImage }
    public enum SortOrder { Ascending, Descending }
    public enum ExtendedVideoTypes { None, Hdr10, Hdr10Plus, HyperLogGamma, DolbyVision }
    public enum MetadataFields { OfficialRating }
    public enum UserDataSaveReason { TogglePlayed, Import }

    public class ProviderIdDictionary : Dictionary<string, string>
    {
        public ProviderIdDictionary() : base(StringComparer.OrdinalIgnoreCase) { }
    }

    public class MediaStream
    {
        public MediaStreamType Type { get; set; }
        public string? Codec { get; set; }
        public int Index { get; set; }
        public string? Language { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public int? BitRate { get; set; }
        public string? Profile { get; set; }
        public double? Level { get; set; }
        public int? Channels { get; set; }
        public int? SampleRate { get; set; }
        public string? DisplayTitle { get; set; }
        public string? VideoRange { get; set; }
        public ExtendedVideoTypes ExtendedVideoType { get; set; }
        public bool IsDefault { get; set; }
        public bool IsForced { get; set; }
        public bool IsExternal { get; set; }
        public bool IsTextSubtitleStream { get; set; }
    }

    public class ParentalRating
    {
        public string? Name { get; set; }
        public int Value { get; set; }
    }

    public class VirtualFolderInfo
    {
        public string? Name { get; set; }
        public string? CollectionType { get; set; }
        public string? ItemId { get; set; }
        public string? Guid { get; set; }
        public string[] Locations { get; set; } = [];
    }
}

namespace MediaBrowser.Model.Dto
{
    public class BaseItemDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
        public MediaSourceInfo[]? MediaSources { get; set; }
        public MediaStream[]? MediaStreams { get; set; }
        public UserItemDataDto? UserData { get; set; }
    }

    public class UserItemDataDto
    {
        public bool Played { get; set; }
    }

    public class MediaSourceInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Path { get; set; }
        public string? Container { get; set; }
        public long? Size { get; set; }
        public long? RunTimeTicks { get; set; }
        public int? Bitrate { get; set; }
        public bool IsRemote { get; set; }
        public List<MediaStream>? MediaStreams { get; set; }
        public MediaStream? VideoStream => MediaStreams?.FirstOrDefault(s => s.Type == MediaStreamType.Video);
        public MediaStream? DefaultAudioStream => MediaStreams?.Where(s => s.Type == MediaStreamType.Audio).OrderByDescending(s => s.IsDefault).FirstOrDefault();
    }

    /// <summary>One codec and the number of items that carry it.</summary>
    public class CodecCount
    {
        public string? Name { get; set; }
        public int ItemCount { get; set; }
    }
}

namespace MediaBrowser.Model.Querying
{
    public enum ItemFields { MediaSources, MediaStreams }

    public class QueryResult<T>
    {
        public T[] Items { get; set; } = [];
        public int TotalRecordCount { get; set; }
    }

    public class UserQuery { }
}

namespace MediaBrowser.Model.Configuration
{
    public class LibraryOptions { }

    public class EncodingOptions
    {
        public string? TranscodingTempPath { get; set; }
    }
}

namespace MediaBrowser.Model.Providers
{
    public class RemoteSearchResult
    {
        public string? Name { get; set; }
        public int? ParentIndexNumber { get; set; }
        public int? IndexNumber { get; set; }
        public ProviderIdDictionary ProviderIds { get; set; } = new();
        public DateTimeOffset? PremiereDate { get; set; }
        public string? SearchProviderName { get; set; }
    }
}

namespace MediaBrowser.Model.Drawing
{
    public enum ImageFormat { Jpg, Png, Webp, Gif, Bmp }

    public struct ImageSize
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace MediaBrowser.Model.IO
{
    public interface IFileSystem { }
}

namespace MediaBrowser.Model.Globalization
{
    public interface ILocalizationManager
    {
        ParentalRating[] GetParentalRatings(string countryCode);
    }
}
