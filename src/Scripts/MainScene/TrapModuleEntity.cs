/*
 * A timed trap: the first Trigger stores the battle's current frame and beeps, then RunNextFrame
 * waits a 40-frame fuse before Explode applies the room's module effect and sets jobDone.
 * Untriggered or EMPed, the per-frame work, including the base update, is skipped.
 */
using UnityEngine;


namespace PixelStarships
{
    public class TrapModuleEntity : ModuleEntity
    {
        public TrapModuleEntity()
        {
        }
        public override void InitializeModule(Item thisItem, RoomEntity thisRoomEntity)
        {
            base.InitializeModule(thisItem, thisRoomEntity);
        }
        private int triggerFrame;
        private bool done = false;
        public override void Trigger()
        {
            base.Trigger();
            // Zero marks the trap as untriggered, so later triggers neither restart the fuse nor
            // beep again.
            if (triggerFrame == 0)
            {
                triggerFrame = SingletonManager<BattleManager>.Instance.currentFrame;
                SingletonManager<SoundManager>.Instance.PlaySound("Beep.wav", gameObject.transform.position);
            }
        }
        //RUNS EVERY FRAME
        public override void RunNextFrame()
        {
            if (!jobDone)
            {
                if (triggerFrame != 0 && !EMPed)
                {
                    base.RunNextFrame();

                    // Exact match: triggered on frame 100, it fires on 140; if EMPed on that
                    // frame, the check never matches again.
                    if (triggerFrame + 40 == SingletonManager<BattleManager>.Instance.currentFrame)
                    {
                        Explode();
                    }
                }
            }
        }

        public void Explode()
        {
            roomEntity.ModuleMakeEffect(this);
            jobDone = true;
        }
    }
}
