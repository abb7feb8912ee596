/*
 * Declares string-keyed settings access at three scopes: general, local and user-default options.
 * It also covers the video save directory and controls for the temporary and permanent passwords.
 */
namespace DalraVio.Client.Wpf.Services
{
    internal interface IClientSettingsFacade
    {
        void Initialize();
        string GetOption(string key);
        void SetOption(string key, string value);
        string GetLocalOption(string key);
        void SetLocalOption(string key, string value);
        string GetUserDefaultOption(string key);
        void SetUserDefaultOption(string key, string value);
        string GetVideoSaveDirectory();
        void UpdateTemporaryPassword();
        bool HasPermanentPassword();
        bool IsPermanentPasswordEnabled();
        bool SetPermanentPasswordEnabled(bool enabled);
    }
}
