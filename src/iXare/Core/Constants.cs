/*
 * Shared compile-time values: the application data folder name, file extensions, the default UDP
 * and TCP ports (6200 and 6201), the protocol version numbers, and a share-file size limit of 20 ×
 * 1024 × 1024 = 20,971,520 bytes.
 */
using Dalrarel.Tools;


namespace Dalrarel.iXare.Core
{
    internal class Constants
    {
        //Const
        internal const string APPLICATION_FOLDER = "DrareFen";
        internal const string TASK_INFO_FILE_EXT = ".task";
        internal const string TEMP_FILE_EXTENSION = ".IXTEMP";

        internal const int DEFAULT_UDP_PORT = 6200;
        internal const int DEFAULT_TCP_PORT = 6201;

        internal const int PROTOCOL_VERSION = 10;
        internal const int COMPATIBLE_PROTOCOL_VERSION = 10;

        internal const long MAX_SHARE_FILE_SIZE = 20 * 1024 * 1024;
    }
}
