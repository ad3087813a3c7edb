// Stand-in for the maker's common library (NorleZo.Common), which can't be had: the settings and
// validation types that the fiscal service uses.
namespace NorleZo.Common
{
    /// <summary>
    /// Proxy settings handed to the fiscal module management; nothing reads a member of it.
    /// </summary>
    public class ProxyConfiguration
    {
    }
}

namespace NorleZo.Common.Validation
{
    public enum ErrorLevel
    {
        Error
    }

    public record ValidationError(ErrorLevel ErrorLevel, string Text, string Source);
}
