using System.Text.Json;

namespace PixelStarships
{
    /// <summary>Turns an object (e.g. a Pusher event's data) into JSON text.</summary>
    public static class JsonHelper
    {
        public static string Serialize(object obj)
        {
            return JsonSerializer.Serialize(obj, obj == null ? typeof(object) : obj.GetType());
        }
    }
}
