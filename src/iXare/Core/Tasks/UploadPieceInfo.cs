/*
 * Locates one uploadable piece on disk by file, byte offset and length, as stored in Uploader.
 */
namespace Dalrarel.iXare.Core.Tasks
{
    class UploadPieceInfo
    {
        internal string Filename { get; set; }
        internal string PieceHash { get; set; }
        internal long Start { get; set; }
        internal int Length { get; set; }
        internal bool IsTempFile { get; set; }
    }
}
