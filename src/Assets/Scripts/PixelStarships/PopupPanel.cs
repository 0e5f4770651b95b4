/*
 * Holds the scene references for a popup (title, icon, message, button and its text) plus a
 * callback field; the class defines no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace PixelStarships
{
    public class PopupPanel : MonoBehaviour
    {
        public Text title;
        public GameObject icon;
        public Text message;
        public GameObject button;
        public GameObject buttonText;

        public Action closeAction;


    }
}
