using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// An object that takes part in a battle's synchronisation (BattleManager.syncObjects).
    /// </summary>
    public class ActiveObject : MonoBehaviour
    {
    }
}
