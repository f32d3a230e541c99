/*
 * Declares the Tool class, which has no members.
 */
namespace Dalrarel.iXare.Tools
{
    class Tool
    {
    }
}
