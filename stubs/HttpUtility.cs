// Stand-in for Mono's port of System.Web.HttpUtility (Mono.System.Web): the members that
// ParamEncoder calls, handing the work on to the framework's System.Web.HttpUtility.
namespace Mono.System.Web
{
    static class HttpUtility
    {
        internal static string UrlEncode(string text)
        {
            return global::System.Web.HttpUtility.UrlEncode(text);
        }

        internal static string UrlDecode(string text)
        {
            return global::System.Web.HttpUtility.UrlDecode(text);
        }
    }
}
