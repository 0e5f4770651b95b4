/*
 * Unity singleton exposing an alliance menu object assigned in the editor.
 */
using UnityEngine;
using SmartLocalization;

namespace PixelStarships
{
	public class MenuHelper : SingletonManager<MenuHelper>
	{
        public GameObject allianceMenu;

	}
}
