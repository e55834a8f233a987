/*
 * Data-contract settings for fetching a file from a URL into a download directory, with a timeout
 * kept as a string. The string constants are configuration key names worded like the four data
 * members.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.VO
{
    [DataContract()]
    public class FileFetchConfig
    {
        public const string FETCH_FILE_DOWNLOAD_DIRECTORY_NAME = "fetch_file_download_path";
        public const string FILE_FETCH_URL_NAME = "fetch_file_url";
        public const string ENABLE_FILE_FETCHING_NAME = "enable_file_fetching";
        public const string FILE_FETCH_TIMEOUT_NAME = "fetch_file_timeout";

        [DataMember()]
        public string DownloadFileDirectory { get; set; }
        [DataMember()]
        public string FileFetchUrl { get; set; }
        [DataMember()]
        public bool EnableFileFetching { get; set; }
        [DataMember()]
        public string FileFetchTimeout { get; set; }  
    }
}
