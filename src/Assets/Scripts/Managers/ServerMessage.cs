namespace PixelStarships
{
    /// <summary>A message from the game's server: the errorMessage of a refused request, or a failure the game reports the same way.</summary>
    public class ServerMessage
    {
        public string Message;

        public ServerMessage(string message)
        {
            Message = message;
        }
    }
}
