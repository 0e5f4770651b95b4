/*
 * Lift that serves a queue of characters by moving vertically toward the first one queued, one
 * speed step per RunActions tick. When the gap is within one step, it snaps to that character's
 * height and tells the character the lift has arrived. Characters join through
 * CharacterCalledLift, with no duplicates, and drop out through CharacterLeave. The tracks list
 * records which rooms and grid cells the lift serves.
 */
namespace PixelStarships
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;
	using Object = System.Object;

	public class LiftEntity : RoomEntity
	{
		public List<RoomEntity> tracks = new List<RoomEntity>();

		/// <summary>
		/// Last floor activity.
		/// </summary>
		public int originRoomId;//Last floor activity

		public CharacterEntity TakingCharacter
		{
			get
			{
				if (characterQueue.Count > 0)
				{
					return characterQueue[0];
				}
				else
				{
					return null;
				}
			}
		}

		public bool TracksContainsGrid(Grid grid)
		{
			foreach(RoomEntity track in tracks.ToArray())
			{
				// A grid cell matches a track when both column and row equal the track room's.
				if(grid.column == track.room.Column &&
				   grid.row == track.room.Row)
				{
					return true;
				}
			}
			return false;
		}

		public bool TracksContainsRoom(RoomEntity roomEntity)
		{
			foreach(RoomEntity track in tracks.ToArray())
			{
				if(track == roomEntity)
				{
					return true;
				}
			}
			return false;
		}

		public void CharacterCalledLift(CharacterEntity characterEntity)
		{
			if (!characterQueue.Contains(characterEntity))
			{
				characterQueue.Add(characterEntity);
			}
		}

		public override void RunActions()
		{
			//When a character has queued on the room (magenta block)
			//The elevator will try and move to any character in its own command and track list that is queued

			if(characterQueue.Count > 0)
			{
				CharacterEntity character = characterQueue[0];

				// Both the gap and the speed are rounded to 4 decimals before comparing, so tiny
				// floating residue cannot make the lift overshoot or stall. For example, with
				// speed 0.05 and a gap of 0.03, the lift snaps and arrives.
				if(Math.Abs(Math.Round((character.Position.y - Position.y)*10000)/10000) <= (Math.Round(this.speed*10000)/10000))
				{
					Position = new Vector2Double(Position.x, character.Position.y);
					character.LiftArrived();
				}
				else
				{
					if(character.Position.y > Position.y)
					{
						Position = new Vector2Double(Position.x, Position.y + (Math.Round(this.speed*10000)/10000));
					}
					else
					{
						Position = new Vector2Double(Position.x, Position.y - (Math.Round(this.speed*10000)/10000)) ;
					}
				}
				// Position is kept in doubles; the transform is updated from it so the visible
				// lift follows the logical one.
				transform.localPosition = new Vector3((float) Position.x, (float) Position.y, transform.localPosition.z);
			}
		}

		public override void CharacterLeave(CharacterEntity characterEntity)
		{
			characterQueue.Remove(characterEntity);
		}
	}
}
