using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships {
    public class BattleChatCell : ChatCell {

        // Use this for initialization
        void Start() {

        }

        // Update is called once per frame
        void Update() {

        }


    }
}
