/*
 * Maps a numeric dcId and a CDN address to a URL, with script-global setup and reset.
 */
namespace ElviDor.Managers
{
    public interface IDCUriManager
    {
        string GetDcUrl(int dcId, string cdnUrl);

        void SetInitJspGlobal(string jsData);

        void ClearData();
    }
}
