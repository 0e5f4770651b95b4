/*
 * Runs the challenge dialog: on open it compares the stored challenge with the user's challenge
 * id, wins and losses to decide whether to offer join, match or collect. Joining goes through
 * ChallengeManager, either as a free first entry or for a fee. Matching subscribes a static
 * handler to MessageManager and asks for a battle; the battle may come back in the request
 * callback or later as a BattleMatched message, and the static matched flag lets only one of those
 * paths go on. A matched battle loads the attacking ship, its items, the defending ship and its
 * items in that order, then gathers art and sound file ids and downloads any that are missing or
 * stale while reporting progress to the server. Progress messages move two sliders until both
 * players reach 100, which opens the battle scene, while a 60-second coroutine cancels loading if
 * time runs out.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace PixelStarships
{
	public class ChallengeMenuPanel : DialogPanel
	{
		/// <summary>
		/// Only the first instance records itself in the static singletonObject and runs the base
		/// Awake; the static message handlers later use that object to reach the panel.
		/// </summary>
		protected override void Awake ()
		{
			if(singletonObject == null)
			{
				singletonObject = gameObject;

				base.Awake();
			}
		}

		public override void OpenMenu ()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");

			// Clears the static flag so that a new matchmaking round can be accepted by
			// BattleMatched or MatchComplete.
			matched = false;
			currentChallenge = SingletonManager<ChallengeManager>.Instance.CurrentChallenge;

			var latestChallengeDesign = SingletonManager<ChallengeManager>.Instance.GetChallengeDesignById(SingletonManager<UserManager>.Instance.user.ChallengeDesignId);
			var currentWins = SingletonManager<UserManager>.Instance.user.ChallengeWins;
			var currentLosses = SingletonManager<UserManager>.Instance.user.ChallengeLosses;

			if(currentChallenge != null)
			{
				// The shown challenge counts as finished when the user's challenge design differs
				// from it, or wins reached ChallengeScoringArgument, or losses reached Lives. For
				// example, a target of 10 with 10 wins, or 3 lives with 3 losses, switches to the
				// user's challenge and offers collect.
				if(latestChallengeDesign != null &&
					(latestChallengeDesign.ChallengeDesignId != currentChallenge.ChallengeDesignId ||
					                                (currentWins >= currentChallenge.ChallengeScoringArgument ||
					                                 currentLosses >= currentChallenge.Lives)))
				{
					currentChallenge = latestChallengeDesign;
					ShowCollectButton();
				}
				else if(currentChallenge.EndDate > Singleton<SharedManager>.Instance.CurrentTime())
				{
					// Match is offered only when the user is enrolled in this challenge
					// (ChallengeDesignId) and also last joined it; any other running challenge
					// offers join.
					if(latestChallengeDesign != null &&
					   latestChallengeDesign.ChallengeDesignId == currentChallenge.ChallengeDesignId &&
					   SingletonManager<UserManager>.Instance.user.LastChallengeDesignId == currentChallenge.ChallengeDesignId)
					{
						ShowMatchButton();
					}
					else
					{
						ShowJoinButton();
					}
				}
			}
			else if(latestChallengeDesign != null)
			{
				currentChallenge = latestChallengeDesign;
				ShowCollectButton();
			}

			if(currentChallenge != null)
			{
				titleText.text = currentChallenge.Name;
				descriptionText.text = currentChallenge.Description;
				winParameterText.text = string.Format("{0}/{1}", SingletonManager<UserManager>.Instance.user.ChallengeWins, currentChallenge.ChallengeScoringArgument);
				loseParameterText.text = string.Format("{0}/{1}", SingletonManager<UserManager>.Instance.user.ChallengeLosses, currentChallenge.Lives);

				var lowestAchievementDesigns = SingletonManager<AchievementManager>.Instance.GetLowestAchievementDesigns();
				AchievementDesign lowestAchievementDesign = null;

				// Takes the first lowest-level achievement whose root matches this challenge's
				// root; later matches are ignored.
				foreach (var lowestAchievementDesign1 in lowestAchievementDesigns)
				{
					if(lowestAchievementDesign1.RootAchievementDesignId == currentChallenge.RootAchievementDesignId)
					{
						lowestAchievementDesign = lowestAchievementDesign1;
						break;
					}
				}

				if(lowestAchievementDesign != null)
				{
					achievementPanel.SetActive(true);
					achievementText.text = lowestAchievementDesign.AchievementTitle;
				}
				else
				{
					achievementPanel.SetActive(false);
					achievementText.text = string.Empty;
				}
			}
			else
			{
				achievementPanel.SetActive(false);
				titleText.text = string.Empty;
				achievementText.text = string.Empty;
				descriptionText.text = string.Empty;
				// Placeholder counters shown when there is no challenge at all.
				winParameterText.text = "0/0";
				loseParameterText.text = "0/0";
			}
		}

		public void ShowJoinButton()
		{
			// This free-entry test must match the one in JoinButtonClicked, or the label would
			// promise a free entry that the click path charges for, or the reverse.
			if(SingletonManager<UserManager>.Instance.user.LastChallengeDesignId != currentChallenge.ChallengeDesignId &&
			   currentChallenge.IsFirstFree)
			{
				joinCostIcon.SetActive(false);
				joinButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("FREE");
				joinInfoText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("First entry free");
			}
			else
			{
				joinCostIcon.SetActive(true);
				joinButtonText.text = currentChallenge.EntryFee.ToString();
				joinInfoText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Entry fee");
			}

			joinButton.SetActive(true);
			collectButton.SetActive(false);
			matchButton.SetActive(false);
		}

		public void ShowMatchButton()
		{
			joinButton.SetActive(false);
			collectButton.SetActive(false);
			matchButton.SetActive(true);
		}

		public void ShowCollectButton()
		{
			joinButton.SetActive(false);
			collectButton.SetActive(true);
			matchButton.SetActive(false);
		}

		public void JoinButtonClicked()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

			if(SingletonManager<UserManager>.Instance.user.LastChallengeDesignId != currentChallenge.ChallengeDesignId &&
			   currentChallenge.IsFirstFree)
			{
				JoinChallenge(true);
			}
			else if(currentChallenge.EntryFee > SingletonManager<UserManager>.Instance.user.Credits)
			{
				uiManager.ShowInsufficientStarbuxDialogue(currentChallenge.EntryFee);
			}
			else
			{
				JoinChallenge(false);
			}
		}

		public void JoinChallenge(bool free)
		{
			uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
			// The closure carries the free flag through to JoinComplete, because the manager
			// callback passes only the error.
			Action<ServerMessage> joinComplete = (error) => { JoinComplete(error, free); };
			SingletonManager<ChallengeManager>.Instance.JoinChallenge(currentChallenge.ChallengeDesignId, joinComplete);
		}

		public void JoinComplete(ServerMessage error, bool free)
		{
			uiManager.CloseWaitPanel();

			if(error == null)
			{
				// Setting both ids locally mirrors the server's enrollment, so the next OpenMenu
				// and the free-entry test see this challenge as joined.
				SingletonManager<UserManager>.Instance.user.ChallengeDesignId = currentChallenge.ChallengeDesignId;
				SingletonManager<UserManager>.Instance.user.LastChallengeDesignId = currentChallenge.ChallengeDesignId;
				ShowMatchButton();
			}
			else
			{
				uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true);
			}
		}

		public void MatchButtonClicked()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

			mainMenuFrame.SetActive(false);
			matchLoadingDialog.SetActive(true);
			searchPanel.SetActive(true);
			progressPanel.SetActive(false);

			// Subscribes before sending the request so that a BattleMatched push arriving ahead of
			// the callback is not missed.
			MessageManager.newMessageDelegate += BattleMatched;
			Action<ServerMessage> matchChallenge = (error) => { MatchComplete(error); };
			SingletonManager<ChallengeManager>.Instance.CreateChallengeBattle(currentChallenge.ChallengeDesignId, matchChallenge);
		}

		public void MatchComplete(ServerMessage error)
		{
			if(error == null)
			{
				// A current battle here means the server matched at once; otherwise the handler
				// stays subscribed and BattleMatched finishes the match when the message arrives.
				if(SingletonManager<BattleManager>.Instance.currentBattle != null)
				{
					matched = true;
					MessageManager.newMessageDelegate -= BattleMatched;
					SingletonManager<PusherManager>.Instance.SubscribeToChannel("battle-" + SingletonManager<BattleManager>.Instance.currentBattle.BattleId);

					Debug.LogWarning("Challenge Battle Matched: " + SingletonManager<BattleManager>.Instance.currentBattle.BattleId);

					// Enters the download step directly with an empty url and message and success
					// set to true, because the battle is already held by BattleManager.
					MatchBattleDownloaded(string.Empty, string.Empty, true);
				}
			}
			else
			{
				mainMenuFrame.SetActive(true);
				matchLoadingDialog.SetActive(false);

				MessageManager.newMessageDelegate -= BattleMatched;
				uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true);
			}
		}

		/// <summary>
		/// Static because it sits in MessageManager's static delegate; it reaches the live panel
		/// through singletonObject. int.Parse throws if the activity argument is not a whole
		/// number.
		/// </summary>
		public static void BattleMatched(Message message)
		{
			// The matched check stops this path from running after MatchComplete already took the
			// battle, and the reverse.
			if(singletonObject != null && message.ActivityType == ActivityType.BattleMatched && !matched)
			{
				matched = true;
				MessageManager.newMessageDelegate -= BattleMatched;

				var battleId = int.Parse(message.ActivityArgument);
				SingletonManager<PusherManager>.Instance.SubscribeToChannel("battle-" + battleId);
				var download = new SimpleManager.DownloadDelegate(singletonObject.GetComponent<ChallengeMenuPanel>().MatchBattleDownloaded);

				// GetBattle downloads the battle and then calls MatchBattleDownloaded on the
				// panel, which joins the same path as an immediate match.
				SingletonManager<BattleManager>.Instance.GetBattle(battleId, download);

				Debug.LogWarning("Challenge Battle Matched: " + battleId);
			}
		}

		public void MatchBattleDownloaded(string url, string message, bool success, Action failAction = null)
		{
			// Once downloadingAssets is set, later calls on this instance do nothing, so a
			// duplicate download callback cannot start a second load.
			if(!downloadingAssets)
			{
				if(success)
				{
					MessageManager.newMessageDelegate += MatchProgressUpdate;
					
					Debug.LogWarning("Challenge Battle Downloaded");
					
					downloadingAssets = true;
					SingletonManager<SoundManager>.Instance.PlaySound("found.ogg");

					player1ProgressSlider.value = 0; 
					player2ProgressSlider.value = 0;

					Singleton<SharedManager>.Instance.SetImageWithUnitySprite(player1Icon, SingletonManager<UserManager>.Instance.user.IconSprite, true);

					// Player 1 is always the local user; player 2 shows whichever side of the
					// battle the user is not on.
					if(SingletonManager<UserManager>.Instance.user.Id == SingletonManager<BattleManager>.Instance.currentBattle.AttackingUser.Id)
					{
						Singleton<SharedManager>.Instance.SetImageWithUnitySprite(player2Icon, SingletonManager<BattleManager>.Instance.currentBattle.DefendingUser.IconSprite, true);
					}
					else
					{
						Singleton<SharedManager>.Instance.SetImageWithUnitySprite(player2Icon, SingletonManager<BattleManager>.Instance.currentBattle.AttackingUser.IconSprite, true);
					}
					
					// Starts the chain attacking ship, attacking items, defending ship, defending
					// items, which ends in DownloadAssetFiles.
					AttackingShipLoaded(SingletonManager<BattleManager>.Instance.currentBattle.AttackingShip);
					
					searchPanel.SetActive(false);
					progressPanel.SetActive(true);
					
					// The timeout starts only after the search panel gives way to the progress
					// panel.
					StartCoroutine(DownloadTimeLimiter());
				}
				else
				{
					// show message
					uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), message, true, () => {
						gameManager.GoToScene("LoadingScene");
					});
				}
			}
		}

		/// <summary>
		/// Rooms get their ship reference before ArrangeRoomActions, and characters are initialized
		/// after it.
		/// </summary>
		public void AttackingShipLoaded(Ship ship)
		{
			SingletonManager<BattleManager>.Instance.attackingShip = ship;
			
			// let the rooms know which ship they are in!!
			foreach (var room in ship.Rooms.ToArray())
			{
				room.ship = ship;
			}
			
			ship.ArrangeRoomActions();
			
			foreach(var c in ship.Characters.ToArray())
			{
				c.InitializeCharacter();
			}

			// Items are read from the battle's attacking ship XML, and the callback continues the
			// chain.
			SimpleManager.DownloadListDelegate<Item> items = AttackingShipItemsLoaded;
			SingletonManager<ItemManager>.Instance.ReadItems(string.Empty, items, SingletonManager<BattleManager>.Instance.currentBattle.AttackingShipXml, "Item", null);
		}
		
		public void AttackingShipItemsLoaded(List<Item> itemList, string url, string message, bool success,Action failAction = null)
		{
			// When reading fails the chain stops here: no files download and no progress is
			// reported, so only the timeout ends the wait.
			if (success)
			{
				SingletonManager<BattleManager>.Instance.attackingShip.itemList = itemList;
				DefendingShipLoaded(SingletonManager<BattleManager>.Instance.currentBattle.DefendingShip);
			}
		}
		
		public void DefendingShipLoaded(Ship ship)
		{
			SingletonManager<BattleManager>.Instance.defendingShip = ship;
			
			// let the rooms know which ship they are in!!
			foreach (var room in ship.Rooms.ToArray())
			{
				room.ship = ship;
			}
			
			ship.ArrangeRoomActions();
			
			foreach(var c in ship.Characters.ToArray())
			{
				c.InitializeCharacter();
			}
			
			SimpleManager.DownloadListDelegate<Item> items = DefendingShipItemsLoaded;
			SingletonManager<ItemManager>.Instance.ReadItems(string.Empty, items, SingletonManager<BattleManager>.Instance.currentBattle.DefendingShipXml, "Item", null);
		}
		
		public void DefendingShipItemsLoaded(List<Item> itemList, string url, string message, bool success,Action failAction = null)
		{
			if (success)
			{
				// Index 0 is the attacking ship and index 1 the defending ship; the defending
				// items arrive only in this callback, so they are assigned here.
				Ship[] ships = new Ship[2];
				ships[0] = SingletonManager<BattleManager>.Instance.attackingShip;
				ships[1] = SingletonManager<BattleManager>.Instance.defendingShip;
				ships[1].itemList = itemList;
				// requiredArtIDs holds sprite ids that are turned into file ids later,
				// requiredFiles holds file ids, and requiredAssets holds the file entries to
				// download. The stacks hold objects, so values are cast back to int when read.
				var requiredArtIDs = new Stack();
				var requiredFiles = new Stack();
				var requiredAssets = new Stack();
				foreach(var s in ships)
				{
					// required art
					requiredFiles.Push(s.ShipDesign.DoorFrameLeftSprite.ImageFileId);
					requiredFiles.Push(s.ShipDesign.DoorFrameRightSprite.ImageFileId);
					requiredFiles.Push(s.ShipDesign.ExteriorSprite.ImageFileId);
					requiredFiles.Push(s.ShipDesign.InteriorSprite.ImageFileId);
					requiredFiles.Push(s.ShipDesign.LiftSprite.ImageFileId);
					requiredFiles.Push(s.ShipDesign.LogoSprite.ImageFileId);
					requiredFiles.Push(s.ShipDesign.RoomFrameSprite.ImageFileId);
					requiredFiles.Push(s.ShipDesign.ThrustParticleSprite.ImageFileId);
					// An alliance sprite is needed only when the ship belongs to an alliance,
					// shown by a non-zero AllianceId.
					if(s.AllianceId != 0) requiredArtIDs.Push(s.AllianceSpriteId);
					
					foreach(var r in s.Rooms)
					{
						var design = SingletonManager<RoomManager>.Instance.GetRoomDesignByID(r.RoomDesignId);
						// Room art is collected only when the lookup returns the design with the
						// room's own id.
						if(r.RoomDesignId == design.RoomDesignId)
						{
							requiredArtIDs.Push(design.ImageSpriteId);
							requiredArtIDs.Push(design.LogoSpriteId);
							requiredArtIDs.Push(design.ConstructionSpriteId);
							
							// Scans every room design sprite and keeps those for this design, plus
							// the frames of any animation tied to them.
							foreach(var ds in SingletonManager<RoomManager>.Instance.roomDesignSpriteList.ToArray())
							{
								if(ds.RoomDesignId == design.RoomDesignId)
								{
									requiredArtIDs.Push(ds.SpriteId);
									if(ds.AnimationId != 0)
									{
										var anim = SingletonManager<AnimationManager>.Instance.GetAnimationByID(ds.AnimationId);
										foreach(var animSprite in anim.AnimationSprites)
										{
											requiredFiles.Push(animSprite.ImageFileId);
										}
									}
								}
							}

							// Missile launch, flight and hit animations each add their frames only
							// when that animation exists.
							if(design.MissileDesignId != 0)
							{
								var launchAnim = design.MissileDesign.LaunchAnimation;
								if(launchAnim != null)
								{
									foreach(var animSprite in launchAnim.AnimationSprites)
									{
										requiredFiles.Push(animSprite.ImageFileId);
									}
								}
								
								
								var anim = design.MissileDesign.Animation;
								if(anim != null)
								{
									foreach(var animSprite in anim.AnimationSprites)
									{
										requiredFiles.Push(animSprite.ImageFileId);
									}
								}
								
								var hitAnim = design.MissileDesign.HitAnimation;
								if(hitAnim != null)
								{
									foreach(var animSprite in hitAnim.AnimationSprites)
									{
										requiredFiles.Push(animSprite.ImageFileId);
									}
								}
							}
						}
					}
					
					foreach(var c in s.Characters)
					{
						requiredArtIDs.Push(c.CharacterDesign.ProfileSpriteId);
						requiredFiles.Push(c.CharacterDesign.TapSoundFileId);
						requiredFiles.Push(c.CharacterDesign.ActionSoundFileId);
						foreach(var cp in c.parts)
						{
							requiredFiles.Push(cp.ActionBorderSprite.ImageFileId);
							requiredFiles.Push(cp.ActionSprite.ImageFileId);
							requiredFiles.Push(cp.StandardBorderSprite.ImageFileId);
							requiredFiles.Push(cp.StandardSprite.ImageFileId);
						}
					}
				}

				// A non-zero StationShipDesignId means the battle also shows a station, so its
				// exterior image is needed.
				if(SingletonManager<BattleManager>.Instance.currentBattle.StationShipDesignId != 0)
				{
					var shipDesign = SingletonManager<ShipManager>.Instance.GetShipDesignById(SingletonManager<BattleManager>.Instance.currentBattle.StationShipDesignId);
					requiredFiles.Push(shipDesign.ExteriorSprite.ImageFileId);
				}
				
				// Turns each collected sprite id into the id of the image file behind it, so the
				// file list below can be checked against file ids alone.
				foreach(var sp in requiredArtIDs.ToArray())
				{
					requiredFiles.Push(SingletonManager<SpriteManager>.Instance.GetSpriteById((int)sp).ImageFileId);
				}
				
				// if file is not loaded or is out of date, add to file array
				foreach(var f in SingletonManager<FileManager>.Instance.fileList.ToArray())
				{
					// Local copy of the asset under the device storage path, named after the
					// file's remote filename.
					var currentFilePath = SingletonManager<Configuration>.Instance.DeviceStoragePath + "/AssetFiles/" + f.AwsFilename;
					var fileModifiedDate = SingletonManager<AssetFileManager>.Instance.GetLastModifiedDateOfFile(currentFilePath);
					
					// A file is needed only when it is missing or older than its DateUpdated.
					// BattleScene files are then queued whether or not they are referenced; other
					// files are queued only when their id is in requiredFiles, and the break keeps
					// duplicate ids from queuing a file twice.
					if(!System.IO.File.Exists(currentFilePath) || fileModifiedDate < f.DateUpdated)
					{
						if(f.FileDownloadCategory == FileDownloadCategory.BattleScene)
						{
							requiredAssets.Push(f);
							continue;
						}
						
						foreach(var sp in requiredFiles.ToArray())
						{
							if (f.Id == (int)sp)
							{
								requiredAssets.Push(f);
								break;
							}
						}
					}
				}
				
				// then download assets
				SimpleManager.GenericDelegate download = ForceCompleteFileDownload;
				// With nothing to download, DownloadAssetFiles calls ForceCompleteFileDownload,
				// which reports 100 at once.
				DownloadAssetFiles(requiredAssets, download);
			}
		}

		public IEnumerator DownloadTimeLimiter()
		{
			// Sixty one-second waits, so the loading window lasts about a minute.
			int timer = 60;
			
			while (timer > 0)
			{
				yield return new
					WaitForSeconds(1f);
				timer--;
			}
			// The loop exits only at zero, so after a full minute this block runs: it cancels
			// loading on the server, drops the progress handler and leaves the battle channel
			// before showing the timeout popup.
			if (timer <= 0)
			{
				SingletonManager<ChallengeManager>.Instance.CancelChallengeLoading(SingletonManager<BattleManager>.Instance.currentBattle.BattleId, null);
				MessageManager.newMessageDelegate -= MatchProgressUpdate;
				SingletonManager<PusherManager>.Instance.UnsubscribeFromChannel("battle-" + SingletonManager<BattleManager>.Instance.currentBattle.BattleId);
				Action closeMenu = ()=>{CloseMenu();};
				uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Session timed out. Please try again."), true, closeMenu);
			}
		}
		
		/// <summary>
		/// Records the total before starting so that AssetFilesDownloaded can compute percentages
		/// against it.
		/// </summary>
		public void DownloadAssetFiles(Stack requiredStack, SimpleManager.GenericDelegate finishDel)
		{
			Debug.LogWarning("Downloading challenge match assets");
			requiredDownload = requiredStack.Count;
			filesDownloaded = 0;
			
			if (requiredDownload > 0)
			{
				AssetFileManager.DownloadAssetsDelegate del = AssetFilesDownloaded;
				SingletonManager<AssetFileManager>.Instance.downloadAssets(requiredStack, del);
			}
			else if(finishDel != null)
			{
				finishDel();
			}
		}
		
		// download status
		public void AssetFilesDownloaded(string filename, int fileProgress, string message, bool success, Action failAction = null)
		{
			// Only updates for finished files count; partial progress for a file is ignored.
			if (fileProgress >= 100)
			{
				filesDownloaded++;
				// Integer percentage; for example 7 of 25 files gives 700 / 25 = 28.
				var progress = filesDownloaded * 100 / requiredDownload;
				
				// Reports about every tenth of the files and always at the last one. With 25 files
				// the step is max(1, 2) = 2, so reports go out at 2, 4, 6 and so on, and at 25
				// with 100; with fewer than 20 files the step is 1 and every file reports.
				if(filesDownloaded >= requiredDownload || filesDownloaded % Math.Max(1, requiredDownload/10) == 0)
				{
					SingletonManager<ChallengeManager>.Instance.UpdateChallengeLoading(SingletonManager<BattleManager>.Instance.currentBattle.BattleId, progress, null);
				}
			}
		}

		/// <summary>
		/// Used when no asset is missing, so the server still hears that this player has finished
		/// loading.
		/// </summary>
		public void ForceCompleteFileDownload()
		{
			SingletonManager<ChallengeManager>.Instance.UpdateChallengeLoading(SingletonManager<BattleManager>.Instance.currentBattle.BattleId, 100, null);
		}
		
		public void MatchProgressUpdate(Message message)
		{
			if(singletonObject != null && message.ActivityType == ActivityType.BattleLoadProgress)
			{
				var progressArg = message.ActivityArgument;
				
				// The argument is two pipe-separated id:value pairs and only the value after each
				// colon is used. For "a:40|b:75", progress1 is 40 and progress2 is 75. The first
				// pair belongs to the attacker, since it goes to player 1 only when the local user
				// is attacking.
				var args = progressArg.Split('|');
				var playerProgress = args[0].Split(':').Select(int.Parse).ToArray();
				var progress1 = playerProgress[1];
				var opponentProgress = args[1].Split(':').Select(int.Parse).ToArray();
				var progress2 = opponentProgress[1];
				var panel = singletonObject.GetComponent<ChallengeMenuPanel>();
				if(SingletonManager<UserManager>.Instance.user.Id == SingletonManager<BattleManager>.Instance.currentBattle.AttackingUser.Id)
				{
					// iTween calls the named onupdate method on singletonObject as the value moves
					// over 0.5 seconds, so those method names must stay in step with the slider
					// methods below.
					iTween.ValueTo(singletonObject, iTween.Hash(
						"from", panel.player1ProgressSlider.value, "to", progress1, "time", 0.5f, 
						"onupdate", "UpdatePlayer1ProgressSlider", "onupdatetarget", singletonObject));
					iTween.ValueTo(singletonObject, iTween.Hash(
						"from", panel.player2ProgressSlider.value, "to", progress2, "time", 0.5f, 
						"onupdate", "UpdatePlayer2ProgressSlider", "onupdatetarget", singletonObject));
				}
				else
				{
					iTween.ValueTo(singletonObject, iTween.Hash(
						"from", panel.player1ProgressSlider.value, "to", progress2, "time", 0.5f, 
						"onupdate", "UpdatePlayer1ProgressSlider", "onupdatetarget", singletonObject));
					
					iTween.ValueTo(singletonObject, iTween.Hash(
						"from", panel.player2ProgressSlider.value, "to", progress1, "time", 0.5f, 
						"onupdate", "UpdatePlayer2ProgressSlider", "onupdatetarget", singletonObject));
				}
				
				// Waits 0.5 seconds, the length of the slider tweens, before moving on so both
				// bars are seen to fill.
				if (progress1 >= 100 && progress2 >= 100)
				{
					Singleton<SharedManager>.Instance.DelayAction(()=>{panel.MatchProgressComplete();}, 0.5f);
				}
			}
		}
		
		/// <summary>
		/// Reached only by name from the iTween onupdate settings in MatchProgressUpdate.
		/// </summary>
		public void UpdatePlayer1ProgressSlider(int progress)
		{
			player1ProgressSlider.value = progress;
		}
		
		public void UpdatePlayer2ProgressSlider(int progress)
		{
			player2ProgressSlider.value = progress;
		}

		public void MatchProgressComplete()
		{
			StopCoroutine("DownloadTimeLimiter");
			MessageManager.newMessageDelegate -= MatchProgressUpdate;
			
			// The battle is pushed onto BattleManager's battle stack before the scene change.
			SingletonManager<BattleManager>.Instance.battleStack.Push(SingletonManager<BattleManager>.Instance.currentBattle);
			uiManager.GoToScene("BattleScene");
		}

		public void CollectButtonClicked()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
				
			// The challenge is handed to the reward scene through a static field, because the
			// scene change loses this panel.
			RewardCollectionSceneController.currentChallenge = currentChallenge;

			var user = SingletonManager<UserManager>.Instance.user;
			// Keeping the finished challenge as LastChallengeDesignId feeds the free-entry test;
			// clearing the id and the counters makes the next OpenMenu treat the user as not
			// enrolled.
			user.LastChallengeDesignId = user.ChallengeDesignId;
			user.ChallengeDesignId = 0;
			user.ChallengeWins = 0;
			user.ChallengeLosses = 0;

			// Downloads the ScratchyScene asset files first, then opens the reward scene.
			uiManager.StartDownloadAssets(null, ()=>{uiManager.GoToScene("RewardCollectionScene");}, true, FileDownloadCategory.ScratchyScene);
		}

		public override void DestroyMenu()
		{
			Destroy(gameObject);
		}

		public GameObject mainMenuFrame;
		public GameObject matchLoadingDialog;
		public Text descriptionText;
		public Text achievementText;
		public Text winParameterText;
		public Text loseParameterText;
		public GameObject achievementPanel;

		public GameObject matchButton;
		public GameObject joinButton;
		public GameObject joinCostIcon;
		public Text joinButtonText;
		public Text joinInfoText;
		public GameObject collectButton;

		public GameObject searchPanel;
		public GameObject progressPanel;

		public Slider player1ProgressSlider;
		public Slider player2ProgressSlider;
		public GameObject player1Icon;
		public GameObject player2Icon;

		public GameObject cancelButton;
		
		/// <summary>
		/// Set by the first Awake; it is the object through which the static handlers and tween
		/// callbacks reach the panel.
		/// </summary>
		private static GameObject singletonObject;
		private ChallengeDesign currentChallenge;
		
		/// <summary>
		/// Total file count and completed count for the current asset download, used for the
		/// percentage reports.
		/// </summary>
		private int requiredDownload;
		private int filesDownloaded;
		
		/// <summary>
		/// Static so that the static BattleMatched handler and the instance methods share one flag;
		/// OpenMenu resets it.
		/// </summary>
		private static bool matched = false;
		/// <summary>
		/// Guards MatchBattleDownloaded against running its loading sequence twice on this
		/// instance.
		/// </summary>
		private bool downloadingAssets = false;
		
		public void CancelChallengeClicked()
		{
			// Cancelling is allowed only before a match is taken; after that the loading path owns
			// the battle.
			if(!matched)
			{
			// The button stays disabled until CancelComplete, which prevents repeat cancel
			// requests.
			cancelButton.GetComponent<Button>().interactable = false;
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
				
			Action<ServerMessage> cancelComplete = (error)=>CancelComplete(error);
			SingletonManager<ChallengeManager>.Instance.CancelChallenge(currentChallenge.ChallengeDesignId, cancelComplete);
			}
		}

		/// <summary>
		/// Runs the same way whatever the error: it closes the loading dialog, stops listening for
		/// matches and enables the cancel button again.
		/// </summary>
		public void CancelComplete(ServerMessage error)
		{
			matchLoadingDialog.SetActive(false);
			mainMenuFrame.SetActive(true);

			MessageManager.newMessageDelegate -= BattleMatched;
			cancelButton.GetComponent<Button>().interactable = true;
		}
	}
}
