using UnityEngine;

namespace MelbeTix.Multiplayer
{
    /// <summary>
    /// A form posted to the game's web server, at its base URL plus path.
    /// </summary>
    public class MuseRequest
    {
        string path;
        WWWForm form = new WWWForm();

        public MuseRequest(string path)
        {
            this.path = path;
        }

        public void AddField(string name, int value)
        {
            form.AddField(name, value);
        }

        public void AddField(string name, long value)
        {
            form.AddField(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public WWW Send()
        {
            return new WWW(GameConfig.GameSetting.WebServerUrl + path, form);
        }
    }
}
