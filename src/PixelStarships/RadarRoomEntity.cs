/*
 * Configures a radar room that does not reload and tells the battle manager to recompute cloaking
 * whenever its power changes.
 */
namespace PixelStarships
{
    public class RadarRoomEntity : ReloadRoomEntity
    {
        public RadarRoomEntity()
        {
            this.reloadFunction = false;
        }

        public override int AssignedPower
        {
            get
            {
                return base.AssignedPower;
            }
            set
            {
                // The new power is stored before the notification, so the recomputation sees the
                // updated value.
                base.AssignedPower = value;
                SingletonManager<BattleManager>.Instance.CloakingCapacityChanged();
            }
        }
    }
}
