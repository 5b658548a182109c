/*
 * Kinds of settings entries, from theme to legal pages.
 */
namespace ObteVo.Data.UI
{
    public enum SettingType
    {
        THEME,
        PROVIDE_FEEDBACK,
        RATE_APP,
        PRIVACY_POLICY,
        TERMS_OF_SERVICE
    }
}
