/*
 * Holds the chat list, cell template, text field and send button that subclasses such as the
 * alliance tab fill and toggle.
 */
using UnityEngine;

namespace PixelStarships
{
    public class ChatTab : MonoBehaviour
    {
        [Header("<|| General Tab UI ||>")]
        public GameObject chatListPrefab;
        public GameObject chatCellPrefab;
        public GameObject chatTextFieldPrefab;
        public GameObject chatSendButtonPrefab;

        protected virtual void Awake()
        {

        }

        void Start()
        {

        }
    }
}
