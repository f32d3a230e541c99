/*
 * URL-encodes and decodes a parameter string through the Mono HttpUtility UrlEncode and UrlDecode
 * helpers.
 */
namespace Dalrarel.Tools
{
    class ParamEncoder
    {
        internal static string Encode(string param)
        {
            return Mono.System.Web.HttpUtility.UrlEncode(param);
        }

        internal static string Decode(string param)
        {
            return Mono.System.Web.HttpUtility.UrlDecode(param);
        }
    }
}
