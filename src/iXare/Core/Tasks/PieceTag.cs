/*
 * Plain holder pairing a piece ID and hash with its PieceStatus.
 */
namespace Dalrarel.iXare.Core.Tasks
{
    class PieceTag
    {
        internal int PieceID { get; set; }

        internal string PieceHash { get; set; }

        internal PieceStatus Status { get; set; }
    }
}
