using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// An animation of the server's list: its frames are sprites, played one after the other by an AnimationObject.
    /// prefab is the object that copies are made from once CreatePrefab has built it.
    /// </summary>
    [Serializable]
    public class Animation : PSObject
    {
        [NonSerialized]
        private List<Sprite> _animationSprites;

        [XmlAttribute]
        public int AnimationId { get; set; }

        [XmlAttribute]
        public string Key { get; set; }

        /// <summary>
        /// The frames' sprite ids, comma separated, in playing order.
        /// </summary>
        [XmlAttribute]
        public string AnimationSpriteIds { get; set; }

        [XmlIgnore]
        public List<Sprite> AnimationSprites
        {
            get
            {
                if (_animationSprites == null)
                {
                    _animationSprites = new List<Sprite>();
                    if (!string.IsNullOrEmpty(AnimationSpriteIds))
                    {
                        foreach (int spriteId in AnimationSpriteIds.Replace(" ", string.Empty).Split(',').Select(int.Parse))
                        {
                            _animationSprites.Add(SingletonManager<SpriteManager>.Instance.GetSpriteById(spriteId));
                        }
                    }
                }

                return _animationSprites;
            }
        }

        [XmlIgnore]
        public GameObject prefab;

        /// <summary>
        /// Builds prefab from the given template (an object with an AnimationObject): a copy of it whose
        /// AnimationObject plays this animation. Nothing is done without a template.
        /// </summary>
        public void CreatePrefab(GameObject template, Transform parent = null)
        {
            if (template == null)
            {
                return;
            }

            prefab = parent == null ? UnityEngine.Object.Instantiate(template) : UnityEngine.Object.Instantiate(template, parent);
            prefab.name = "Animation" + Key;

            prefab.GetComponent<AnimationObject>().anim = this;
        }
    }
}
