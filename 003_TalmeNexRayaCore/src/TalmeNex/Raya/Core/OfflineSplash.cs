namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// The page shown through NavigateToString when Raya+ can't be reached or the panel fails to
    /// load. It needs no network, and its Retry button asks the host, through the injected
    /// bridge, to decide between panel and splash again.
    /// </summary>
    public static class OfflineSplash
    {
        public static string Html(string lang)
        {
            string title, text, retry;
            switch (RayaLanguage.Resolve(lang))
            {
                case "pl":
                    title = "Raya+ jest niedostępna"; text = "Sprawdź połączenie z internetem i spróbuj ponownie."; retry = "Spróbuj ponownie";
                    break;
                case "de":
                    title = "Raya+ ist nicht erreichbar"; text = "Prüfe deine Internetverbindung und versuche es erneut."; retry = "Erneut versuchen";
                    break;
                case "es":
                    title = "Raya+ no está disponible"; text = "Comprueba tu conexión a internet e inténtalo de nuevo."; retry = "Reintentar";
                    break;
                case "it":
                    title = "Raya+ non è raggiungibile"; text = "Controlla la connessione a internet e riprova."; retry = "Riprova";
                    break;
                default:
                    title = "Raya+ can't be reached"; text = "Check your internet connection and try again."; retry = "Retry";
                    break;
            }
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Raya</title></head>"
                + "<body style=\"font-family:sans-serif;text-align:center;padding-top:80px\">"
                + "<h2>" + title + "</h2><p>" + text + "</p>"
                + "<button onclick=\"if(window.sketchup)window.sketchup.retryPanel()\">" + retry + "</button>"
                + "</body></html>";
        }
    }
}
