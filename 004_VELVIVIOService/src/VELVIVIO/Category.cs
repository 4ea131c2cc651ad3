namespace VELVIVIO
{
    /// <summary>
    /// The file categories the statistics are kept in. ID names the category's tables in the
    /// per-user statistics database, Tag its element in the XML export, and Extensions the file
    /// extensions, in the form FileHelpers.GetExtension gives, that fall into it. Other takes every
    /// extension that no category lists ("*.*"); All is the total of every category.
    /// </summary>
    internal static class Category
    {
        public static class Mail
        {
            public const string ID = "Mail";
            public const string Tag = "mail";
            public static readonly string[] Extensions = { "*.eml", "*.msg", "*.pst", "*.ost", "*.mbx", "*.dbx", "*.mbox" };
        }

        public static class Documents
        {
            public const string ID = "Documents";
            public const string Tag = "documents";
            public static readonly string[] Extensions = { "*.doc", "*.docx", "*.xls", "*.xlsx", "*.ppt", "*.pptx", "*.pdf", "*.txt", "*.rtf", "*.odt", "*.ods", "*.odp", "*.csv", "*.htm", "*.html", "*.xml" };
        }

        public static class Pictures
        {
            public const string ID = "Pictures";
            public const string Tag = "pictures";
            public static readonly string[] Extensions = { "*.jpg", "*.jpeg", "*.png", "*.gif", "*.bmp", "*.tif", "*.tiff", "*.raw", "*.psd", "*.svg" };
        }

        public static class Music
        {
            public const string ID = "Music";
            public const string Tag = "music";
            public static readonly string[] Extensions = { "*.mp3", "*.wav", "*.wma", "*.aac", "*.m4a", "*.flac", "*.ogg", "*.mid", "*.aif", "*.aiff" };
        }

        public static class Movies
        {
            public const string ID = "Movies";
            public const string Tag = "movies";
            public static readonly string[] Extensions = { "*.avi", "*.mpg", "*.mpeg", "*.mp4", "*.mov", "*.wmv", "*.mkv", "*.m4v", "*.flv", "*.3gp" };
        }

        public static class Other
        {
            public const string ID = "Other";
            public const string Tag = "other";
            public static readonly string[] Extensions = { "*.*" };
        }

        public static class All
        {
            public const string ID = "All";
        }
    }
}
