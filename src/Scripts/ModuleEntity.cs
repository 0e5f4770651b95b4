/*
 * A display component for one ship module inside a room, built on the shared game entity base.
 * InitializeModule must run first: it binds the module to its item and room, sets the sprites and,
 * in the main or loading scene, forwards clicks and drags to the main scene UI manager. Trigger
 * plays the item's own animation and keeps the resulting object. Setting EMPed to true stops that
 * animation, greys the module out and starts a chain of fire spot animations that reschedules
 * itself until the flag is cleared or the object is destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;


namespace PixelStarships
{
    public class ModuleEntity : GameEntity
    {


        #region Properties

        public GameObject border;
        public GameObject image;

        public Item item;
        public RoomEntity roomEntity;

        protected bool _emped = false;
        protected bool jobDone = false;
        protected bool visible = false;

        /// <summary>
        /// Set only by Trigger, so it stays null until the module has played its item animation;
        /// the EMPed setter checks for that.
        /// </summary>
        protected AnimationObject animationObject;
        /// <summary>
        /// Repeated true assignments skip the fire spots and tint, but still stop the item
        /// animation. A false assignment only clears the flag, which ends the fire spot chain at
        /// its next scheduled run.
        /// </summary>
        public bool EMPed {
            get{
                return _emped;
            }
            set{
                //if EMPEDED...STOP ANIM
                if (value)
                {
                    if (!_emped)
                    {
                        FireSpotAnimation();
                        GetComponent<Image>().color = UnityEngine.Color.gray;
                        visible = true;

                    }
                    if (animationObject != null)
                    {
                        animationObject.StopAnimation();
                    }
                }
                // Assigned after FireSpotAnimation runs; that is fine, because the delayed repeat
                // checks the flag at least half a second later.
                _emped = value;
            }
        }

        #endregion



        #region Constructors
            public virtual void InitializeModule(Item thisItem, RoomEntity thisRoomEntity)
            {
                gameEntityType = GameEntityType.Module;

                shipEntity = thisRoomEntity.shipEntity;
                roomEntity = thisRoomEntity;
                item = thisItem;

                EMPed = false;

                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(image.GetComponent<Image>(), thisItem.ItemDesign.ImageSprite);
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(border.GetComponent<Image>(), thisItem.ItemDesign.BorderSprite);
                border.GetComponent<Image>().color = UnityEngine.Color.black;

                Ship playerShip = SingletonManager<ShipManager>.Instance.playerShip;
                // Visible from the start only when the module belongs to the player's ship; false
                // when there is no player ship.
                visible = playerShip != null && shipEntity.ship.ShipId == playerShip.ShipId;
                GetComponent<LayoutElement>().minHeight = image.GetComponent<RectTransform>().rect.height;

                if(item.ItemDesign.ModuleType == ModuleType.WaterSprinkler)
                {
                    // Sprinklers are lifted by the room height less a fixed offset, and the border
                    // copies that position so the two images stay aligned.
                    image.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, roomEntity.Height - 23);
                    border.GetComponent<RectTransform>().anchoredPosition = image.GetComponent<RectTransform>().anchoredPosition;
                }

                if (SceneManager.GetActiveScene().name == "MainScene" || SceneManager.GetActiveScene().name == "LoadingScene")
                {
                    // The manager is read once here, and each handler below keeps that instance
                    // for the module's lifetime.
                    MainSceneUIManager uiManager = TempSingleton<MainSceneUIManager>.Instance;

                    Singleton<SharedManager>.Instance.SetEventTrigger(
                        gameObject,
                        UnityEngine.EventSystems.EventTriggerType.PointerClick,
                        (data) => { uiManager.ModuleInputEvent(gameObject, EventTriggerType.PointerClick, (PointerEventData)data); });

                    Singleton<SharedManager>.Instance.SetEventTrigger(
                        gameObject,
                        UnityEngine.EventSystems.EventTriggerType.BeginDrag,
                        (data) => { uiManager.ModuleInputEvent(gameObject, EventTriggerType.BeginDrag, (PointerEventData)data); });

                    Singleton<SharedManager>.Instance.SetEventTrigger(
                        gameObject,
                        UnityEngine.EventSystems.EventTriggerType.Drag,
                        (data) => { uiManager.ModuleInputEvent(gameObject, EventTriggerType.Drag, (PointerEventData)data); });

                    Singleton<SharedManager>.Instance.SetEventTrigger(
                        gameObject,
                        UnityEngine.EventSystems.EventTriggerType.EndDrag,
                        (data) => { uiManager.ModuleInputEvent(gameObject, EventTriggerType.EndDrag, (PointerEventData)data); });

                }
            }
        #endregion

        public override void PassiveStatusCheck() { }

        public override void RunActions() { }

        public override void SetStunAnimation(bool state) { }

        public override void RunCommand(Command command) { }

        public override void AICheck() { }

        public override void StopWorking() { }

        public override void KeepWorking() { }

        public override void RunNextFrame() { }

        /// <summary>
        /// Spawns one to six fire spots, since the integer Range excludes its upper bound, and
        /// schedules itself again while the module stays EMPed.
        /// </summary>
        public void FireSpotAnimation()
        {
            Animation[] animations = new Animation[2];
            animations[0] = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("FireSpot01");
            animations[1] = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("FireSpot02");

            int count = UnityEngine.Random.Range(0, 6) + 1;
            for (int i = 0; i < count; i++)
            {
                Animation thisAnim = animations[animations.Length % 2];

                // The x position stays within the middle 80 percent of the width: with a width of
                // 100, Range(0, 80) + 10 gives 10 to 89. The y position ranges from 0 up to 90
                // percent of the height.
                SingletonManager<AnimationManager>.Instance.CreateAnimationObject(
                    thisAnim,
                    "AnimationObject",
                    new UnityEngine.Vector3((float)(UnityEngine.Random.Range(0, (int)(Width * 0.8)) + Width * 0.1), (float)UnityEngine.Random.Range(0, (int)(Height * 0.9f)), 0),
                    transform,
                    false,
                    true);
            }

            Singleton<SharedManager>.Instance.DelayAction(() =>
            {
                // A destroyed Unity object compares equal to null, so this check stops the chain
                // once the module has been destroyed.
                if (this != null && _emped)
                {
                    FireSpotAnimation();
                }
            }, (UnityEngine.Random.Range(0, 20) + 5) / 10.0f);
        }

        public virtual void Trigger()
        {
            visible = true;
            // An animation id of 0 means the item has no animation, and an EMPed module plays
            // none.
            if(item.ItemDesign.AnimationId != 0 && !EMPed)
            {
                Animation itemAnimation = SingletonManager<AnimationManager>.Instance.GetAnimationByID(item.ItemDesign.AnimationId);
                itemAnimation.CreatePrefab(
                    itemAnimation.prefab == null ? Resources.Load("AnimationObject") as GameObject : null);
                animationObject = SingletonManager<AnimationManager>.Instance.AddAnimationToObject(
                     image, itemAnimation, true);
                animationObject.PlayAnimation();
            }
        }

    }
}
