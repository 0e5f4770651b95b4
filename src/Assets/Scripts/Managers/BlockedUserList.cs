using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// The users the player has blocked in chat, kept on the device (PlayerPrefs) for the logged-in user.
    /// </summary>
    public class BlockedUserList
    {
        List<int> blockedUserIds;

        string PrefsKey
        {
            get { return "BlockedUsers" + SingletonManager<UserManager>.Instance.user.Id; }
        }

        List<int> BlockedUserIds
        {
            get
            {
                if (blockedUserIds == null)
                {
                    string saved = PlayerPrefs.GetString(PrefsKey, string.Empty);
                    blockedUserIds = saved == string.Empty ? new List<int>() : saved.Split(',').Select(int.Parse).ToList();
                }
                return blockedUserIds;
            }
        }

        public bool IsUserBlocked(int userId)
        {
            return BlockedUserIds.Contains(userId);
        }

        public void AddBlockedUser(int userId)
        {
            if (!BlockedUserIds.Contains(userId))
            {
                BlockedUserIds.Add(userId);
                Save();
            }
        }

        public void RemoveBlockedUser(int userId)
        {
            if (BlockedUserIds.Remove(userId))
            {
                Save();
            }
        }

        /// <summary>Forgets the loaded list, so that it is read again for the next user who logs in.</summary>
        public void InvalidateData()
        {
            blockedUserIds = null;
        }

        void Save()
        {
            PlayerPrefs.SetString(PrefsKey, string.Join(",", BlockedUserIds));
            PlayerPrefs.Save();
        }
    }
}
