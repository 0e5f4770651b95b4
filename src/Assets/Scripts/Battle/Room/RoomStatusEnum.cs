namespace PixelStarships
{
	/// <summary>Room states, as RoomStatus values: a destroyed room is one that does not work.</summary>
	public static class RoomStatusEnum
	{
		/// <summary>
		/// Destroyed is the same value as Inactive, so a check against either one matches the same
		/// rooms.
		/// </summary>
		public const RoomStatus Destroyed = RoomStatus.Inactive;
	}
}
