/*
 * Runs a step-numbered tutorial overlay driven by a blocker object. At startup the saved step is
 * moved back to the start of its phase, then forward past anything the player has already done.
 * Next, a "runCallTutorial" broadcast asks scene UI to call RunTutorial with its step number. A
 * phase is accepted only if it is exactly one past currentStep and the previous phase has ended.
 * Taps on the blocker step through the phase's descriptions until the last one focuses the target.
 * StepComplete or a final tap then broadcasts again, and the overlay hides if no listener claims
 * the next step by end of frame.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace PixelStarships
{	
	public class TutorialManager : SingletonManager<TutorialManager> {

    public static bool tutorialManagerExist = false;
    public int currentStep = 0;
    /// <summary>
    /// Static, so it is shared by every instance. It gates RunTutorial and SetTutorialPanelAlpha,
    /// and rewind and forward both clear it once the step reaches 57.
    /// </summary>
    public static bool tutorialing = false;

    private List<string> currentPhaseDes;
    /// <summary>
    /// Starts at -1 because revealObject increments before indexing, so the first description shown
    /// is index 0.
    /// </summary>
    private int currentDescriptionIndex = -1;

    /// <summary>
    /// RunTutorial accepts the next step only while this is true. revealObject sets it on the last
    /// description, and StartTutorial and tutorialDrop force it true.
    /// </summary>
    private bool isCurrentPhaseEnd = false;

    private GameObject currentPhaseObject;

    public TutorialBlocker blockerbhv;

    /// <summary>
    /// When false, RunTutorial always returns false, StartTutorial and visibleTutorial do nothing,
    /// and Awake fades out the tutorial girl.
    /// </summary>
    public bool tutorialSwitch = false;

    public GameObject blocker;

    public bool ScreenLock
    {
      get
      {
        // Locks input only while a tutorial runs below step 59 and the blocker is active in the
        // hierarchy.
        if (tutorialing && currentStep < 59 && blocker != null && blocker.activeInHierarchy)
        {
          return true;
        }

        return false;
      }
    }

    private TutorialType currentStepType;

    private GameObject tutorialReferenceObject;

    /// <summary>
    /// Limits phase starts to one per frame, because one broadcast can reach several listeners.
    /// resetUpdateFrame clears it at end of frame.
    /// </summary>
    private bool updatedThisFrame = false;

    /// <summary>
    /// Stays true for one second after a phase starts, so an early tap only skips the text
    /// animation.
    /// </summary>
    private bool freshInPhase;

    /// <summary>
    /// When currentStep equals this value, taps and StepComplete fade the tutorial out and save the
    /// step instead of broadcasting.
    /// </summary>
    private int totalStep = 9999999;

    void Awake()
    {
      tutorialManagerExist = true;
      updatedThisFrame = false;
      if (!tutorialSwitch)
      {
        if (blocker)
        {
          blockerbhv = blocker.GetComponent<TutorialBlocker>();

        }

        if (blockerbhv != null)
        {
          blockerbhv.fadeOutTutorialGirl();
        }

      }
    }

    public void resetStates()
    {
      visibleTutorial(false);
      tutorialing = false;
      updatedThisFrame = false;

    }

		/// <summary>
		/// Does nothing while a tutorial is already running. In the editor, Configuration can force
		/// step 0, which skips both rewind and forward.
		/// </summary>
		public void initTutorialStatus() {

      if (tutorialing)
      {
        return;
      }

      if (UnityEngine.Application.isEditor)
      {
        if (SingletonManager<Configuration>.Instance.StartTutorialFromBeginning)
        {
          currentStep = 0;
        }
        else
        {
			currentStep = SingletonManager<UserManager>.Instance.user.TutorialStatus;
			rewindIncompleteTutorials();
			forwardTutorial();
        }
      }
      else
      {
        currentStep = SingletonManager<UserManager>.Instance.user.TutorialStatus;
        rewindIncompleteTutorials();
        forwardTutorial();
      }

      // For example, a saved status of 60 makes rewind return with tutorialing false, so nothing
      // starts here.
      if (currentStep < 57)
      {
        StartTutorial();
        broadcastDoTutorial();
      }
		}

    /// <summary>
    /// Checks run in rising step order, and each one raises currentStep to a phase the player's
    /// progress already shows. For example, step 5 with a Normal Laser room becomes 7, and if a
    /// mission is also completed it becomes 18.
    /// </summary>
    private void forwardTutorial()
    {
      if (currentStep >= 57)
      {
        visibleTutorial(false);
        tutorialing = false;
        return;
      }

      if (currentStep <= 8)
      {
        foreach (Room room in SingletonManager<ShipManager>.Instance.playerShip.Rooms.ToArray())
        {
          if (room.RoomStatus == RoomStatus.Normal && room.RoomDesign.RoomType == RoomType.Laser)
          {
            currentStep = 7;
          }
        }
      }

		Debug.LogWarning ("CompletedMissionDesignIds = " + SingletonManager<UserManager>.Instance.user.CompletedMissionDesignIds.Count);

		if (currentStep < 18 && SingletonManager<UserManager>.Instance.user.CompletedMissionDesignIds.Count > 0)
		{
			currentStep = 18;
		}

      if (currentStep < 23)
      {
        foreach (Character character in SingletonManager<ShipManager>.Instance.playerShip.Characters.ToArray())
        {
          if (character.Level >= 2)
          {
            currentStep = 23;
          }
        }
      }
        
      if (currentStep <= 29)
      {
        foreach (Room room in SingletonManager<ShipManager>.Instance.playerShip.Rooms.ToArray())
        {
          if (room.RoomDesign.RoomType == RoomType.Bedroom && room.RoomDesign.Level >= 2)
          {
            currentStep = 29;
          }
        }
      }

      if (currentStep < 32)
      {
        foreach (Character character in SingletonManager<ShipManager>.Instance.playerShip.Characters.ToArray())
        {
          // Any crew member whose design rarity is not Special is enough to move to 32.
          if (character.CharacterDesign.Rarity != Rarity.Special)
          {
            currentStep = 32;
          }
        }
      }


			if (currentStep < 37)
			{
				List<Achievement> archievements = SingletonManager<AchievementManager>.Instance.achievementList;
				foreach (Achievement archievementL in archievements.ToArray())
				{
					if (archievementL.Collected && (!archievementL.AchievementDesign.IsHidden))
					{
						currentStep = 37;
					}
				}
			}
			

      if (currentStep < 42)
      {
        foreach (Character character in SingletonManager<ShipManager>.Instance.playerShip.Characters.ToArray())
        {
          Room room = SingletonManager<ShipManager>.Instance.playerShip.GetRoomByRoomId(character.RoomId);

          if (room != null && room.RoomDesign.RoomType == RoomType.Laser)
          {
            currentStep = 42;
          }
        }
      }

      // Not limited by currentStep, so more than one completed mission sets 50 even from a higher
      // step such as 54. The check below can then raise it again.
      if (SingletonManager<UserManager>.Instance.user.CompletedMissionDesignIds.Count > 1)
      {
        currentStep = 50;
      }

      if (currentStep < 55)
      {
        if (SingletonManager <ShipManager>.Instance.playerShip.UpgradeShipDesignId != 0)
        {
          currentStep = 53;
        }
			
        // Checked after the upgrade id, so ship level 2 wins with 54 even if 53 was just set.
        if ( SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.ShipLevel == 2)
        {
          currentStep = 54;
        }
      }

		// Ship level 3 or more ends the tutorial. The EndPhase step is saved and the overlay is
		// switched off.
		if (SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.ShipLevel >= 3)
		{
			
			currentStep = 59;
			SingletonManager<UserManager>.Instance.updateTutorialStep(TutorialStep.EndPhase);
			switchOffTutorial();
		}
    }

    /// <summary>
    /// Turns the tutorial on first, so the overlay is visible and tutorialing is true before any
    /// early return. The chain goes from the latest phase to the earliest, and the first call that
    /// matches resets the step. The if bodies are empty because the call does the work.
    /// </summary>
    private void rewindIncompleteTutorials()
    {
      switchOnTutorial();

		if (currentStep >= 57)
		{
			visibleTutorial(false);
			tutorialing = false;
			return;
		}
    
		if (checkResetTutorialToStep(TutorialStep.ExpShipUpgraded))
		{

		}
		else if (checkResetTutorialToStep(TutorialStep.TapShipUpgradeButton))
		{

		}
		else if (checkResetTutorialToStep(TutorialStep.SecondBattleTapMissionButton))
		{

		}
		else if (checkResetTutorialToStep(TutorialStep.AssignJobOverview))
		{

		}
		else if (checkResetTutorialToStep(TutorialStep.AchievementDescription))
		{

		}
		else if (checkResetTutorialToStep(TutorialStep.TapStoreForRecruit))
		{

		}
		else if (checkResetTutorialToStep(TutorialStep.DesUpgradeBedroom))
		{

		}
        else if (checkResetTutorialToStep (TutorialStep.SelectUpgradeCharacter))
        {

        }
		else if (checkResetTutorialToStep(TutorialStep.TapMissionButton))
		{

		}
		else if (checkResetTutorialToStep(TutorialStep.WaitMineral))
		{

		}
		else if (checkResetTutorialToStep(TutorialStep.ShowWelcome))
		{

		}
    }
    
    /// <summary>
    /// Moves currentStep to one before the step's value, so RunTutorial accepts that step next. For
    /// example, a step valued 20 with currentStep 25 gives 19 and returns true, while currentStep
    /// 10 gives false.
    /// </summary>
    private bool checkResetTutorialToStep(TutorialStep step)
    {
      if (currentStep >= (int) step - 1)
      {
        currentStep = (int) step - 1;
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// The reference object is stored only here and kept for later phases. A call without one
    /// clears it.
    /// </summary>
    public bool RunTutorial(int step, GameObject obj, List<string> descriptions, TutorialType type, GameObject reference = null)
    {
      tutorialReferenceObject = reference;
      return RunTutorial(step, obj, descriptions, type);
    }

    private bool RunTutorial(int step, GameObject obj, List<string> descriptions, TutorialType type)
    {
      Debug.Log("TutorialCall : " + step);
      if(step == 36) { Debug.Log("TutorialCall hold: " + step); }
      if (!tutorialSwitch)
      {
        return false;
      }

      if (!tutorialing || updatedThisFrame)
      {
        return false;
      }

      // For example, with currentStep 12 and the previous phase ended, only step 13 starts.
      if (currentStep + 1  == step && this.isCurrentPhaseEnd)
      {
        // The blocker's parent must hold a Canvas. If that canvas has no camera, the main camera
        // of the active scene's controller is assigned.
        Canvas canvas = blocker.transform.parent.GetComponent<Canvas>();
        if (canvas.worldCamera == null)
        {
           Scene scene = SceneManager.GetActiveScene();
          if ( scene.name == "BattleScene")
          {
            canvas.worldCamera = TempSingleton<BattleSceneController>.Instance.mainCamera.GetComponent<Camera>();
          }

          if (SceneManager.GetActiveScene().name == "MainScene")
          {
            canvas.worldCamera = TempSingleton<MainSceneController>.Instance.mainCamera.GetComponent<Camera>();
          }
        }
        
        // This saves the step being left, which is the old currentStep, before it is replaced.
        SingletonManager<UserManager>.Instance.updateTutorialStep((TutorialStep) currentStep);
        blockerbhv.currentCamera = canvas.worldCamera;
        updatedThisFrame = true;

        visibleTutorial(true);
        this.isCurrentPhaseEnd = false;
        currentDescriptionIndex = -1;
        currentPhaseObject = obj;
        currentPhaseDes = descriptions;
        currentStepType = type;
        currentStep = step;

        this.freshInPhase = true;

        revealObject();

        StartCoroutine(countPhaseCounter());
        StartCoroutine(resetUpdateFrame());


        return true;
      }

      return false;
    }

    private IEnumerator<WaitForEndOfFrame> resetUpdateFrame()
    {
      yield return new WaitForEndOfFrame();
      updatedThisFrame = false;
    }

    private IEnumerator<WaitForSeconds> countPhaseCounter()
    {
      yield return new WaitForSeconds( 1.0f);
      freshInPhase = false;
    }

    /// <summary>
    /// Every call except the last shows text only. The last one focuses the phase object by type:
    /// Tap shows the object with text, Wait shows text only, and any other type gets a drag target
    /// and the object's reverseDrag flag. For example, with three descriptions the object is
    /// focused on the third call.
    /// </summary>
    private void revealObject()
    {
      currentDescriptionIndex++;

      if (currentDescriptionIndex + 1 == currentPhaseDes.Count)
      {
        if (currentStepType == TutorialType.Tap)
        {
          blockerbhv.RevealObject(currentPhaseObject, currentPhaseDes[currentDescriptionIndex], null, false);
        }
        else if (currentStepType == TutorialType.Wait)
        {
          blockerbhv.RevealObject(currentPhaseDes[currentDescriptionIndex]);
        }
        else
        {
					// The drag target is the reference object if one is set, or the phase object
					// itself.
					if (!tutorialReferenceObject) {
            blockerbhv.RevealObject (currentPhaseObject, currentPhaseDes [currentDescriptionIndex], currentPhaseObject, currentPhaseObject.GetComponent<TutorialObject> ().reverseDrag);
					} else {

            blockerbhv.RevealObject (currentPhaseObject, currentPhaseDes [currentDescriptionIndex], tutorialReferenceObject, currentPhaseObject.GetComponent<TutorialObject> ().reverseDrag);
					}
        }

        this.isCurrentPhaseEnd = true;
      }
      else if (!this.isCurrentPhaseEnd)
      {
        blockerbhv.RevealObject(currentPhaseDes[currentDescriptionIndex]);
      }
    }

    void RunTutorial(string desciption)
    {

    }
  
   
    /// <summary>
    /// Called through the delegate that StartTutorial sets on the blocker.
    /// </summary>
    void BlackTouched()
    {
      blockerbhv.SkipTextAnimation();

			if (freshInPhase) {
				return;
			}

      if (currentStep == totalStep && this.isCurrentPhaseEnd)
      {
        return;
      }

      // A tap advances the step when the phase has no object, or when a Wait phase marked
      // tapBlackPass has shown its last description. The null check runs before GetComponent, so a
      // missing object never reaches it.
      if (currentPhaseObject == null ||
          (currentPhaseObject.GetComponent<TutorialObject>().tapBlackPass && currentStepType == TutorialType.Wait && this.isCurrentPhaseEnd))
      {
        if (currentStep == totalStep)
        {
          this.fadeOutTut();
          SingletonManager<UserManager>.Instance.updateTutorialStep((TutorialStep) currentStep);
        }
        else
        {
          int prevStep = currentStep;
          broadcastDoTutorial();

          StartCoroutine(TutorialVisiblityDeterminer(prevStep));
        }
      }
      else if (!freshInPhase)
      {
        this.revealObject();
      }
    }

    /// <summary>
    /// Hides the overlay only if no listener moved currentStep past prevStep during the frame.
    /// </summary>
    IEnumerator<WaitForEndOfFrame> TutorialVisiblityDeterminer(int prevStep)
    {
      yield return new WaitForEndOfFrame();
      if (currentStep == prevStep)
      {
        visibleTutorial(false);
      }
    }

  	/// <summary>
  	/// Needs the blocker. Setting isCurrentPhaseEnd here lets the first RunTutorial call be
  	/// accepted.
  	/// </summary>
  	public void StartTutorial() {
      if (blocker != null)
      {
        if (!tutorialSwitch)
        {
          return;
        }

        blockerbhv = blocker.GetComponent<TutorialBlocker>();
        blockerbhv.blackTouched = new TutorialBlocker.BlackTouched(BlackTouched);
        tutorialing = true;
        isCurrentPhaseEnd = true;

        Debug.LogWarning("Tutorial Started");
      }
    }
  
    void NextStep()
    {

    }

    /// <summary>
    /// Has an effect only when step is the current step or the final step.
    /// </summary>
    public void StepComplete(int step)
    {
      if (step == totalStep)
      {
        blockerbhv.fadeOutTutorialGirl();
        SingletonManager<UserManager>.Instance.updateTutorialStep((TutorialStep) currentStep);
      }

      if (step == currentStep)
      {
        currentDescriptionIndex = -1;

        int prevStep = currentStep;
        broadcastDoTutorial();
        StartCoroutine(TutorialVisiblityDeterminer(prevStep));
      }
    }

    /// <summary>
    /// Ignored unless step is the current step.
    /// </summary>
    public void UpdateFocusObjectOfPhase(GameObject obj, int step)
    {
      if (currentStep == step)
      {
        blockerbhv.UpdateFocusObjectOfPhase(obj);
      }
    }


    public void SetTutorialPanelAlpha(float alpha)
    {
      if (tutorialing && blockerbhv != null)
      {
				Singleton<SharedManager> .Instance.FadePanel(blockerbhv.tutorialStoryPanel, alpha, 0.1f);
			}
    }

    private GameObject findGameobjectWithStepId(int stepId)
    {

      return null;
    }
 
    /// <summary>
    /// DontRequireReceiver lets canvases without a handler be skipped without error. Scenes other
    /// than the two named ones get no broadcast.
    /// </summary>
    public void broadcastDoTutorial()
    {

      SendMessageOptions options = SendMessageOptions.DontRequireReceiver;

			if (SceneManager.GetActiveScene().name == "MainScene") { 
        foreach (GameObject canvasL in TempSingleton<MainSceneController>.Instance.canvas)
        {
          canvasL.BroadcastMessage("runCallTutorial", options);
        }
			} else if (SceneManager.GetActiveScene().name == "BattleScene") {
        foreach (GameObject canvasL in TempSingleton<BattleSceneController>.Instance.canvas)
        {
          canvasL.BroadcastMessage("runCallTutorial", options);
        }
			}
    }

    /// <summary>
    /// Rewinds when the player drops an action, so the step's own object can reclaim it. For
    /// example, Aim at step 15 returns to 14, and the rebroadcast lets step 15 run again.
    /// </summary>
    public void tutorialDrop(TutorialStep dropStep)
    {
      if (dropStep == TutorialStep.PlaceMiningRoom && currentStep == 4)
      {
        currentStep = 0;
      }

      if (dropStep == TutorialStep.FirstBattleStart && currentStep > 7 && currentStep < 19)
      {
        currentStep = 7;
      }

      if (dropStep == TutorialStep.Aim && currentStep == 15)
      {
        currentStep = 14;
      }

      isCurrentPhaseEnd = true;

      broadcastDoTutorial();
    }

    public void fadeOutTut()
    {

      if (tutorialing)
      {
        StartCoroutine(fadeOutTutE());
      }

    }

    /// <summary>
    /// Lets the blocker animate down for half a second before it is hidden.
    /// </summary>
    private IEnumerator<WaitForSeconds> fadeOutTutE()
    {
      if (blockerbhv != null)
      {
        blockerbhv.AnimateDown();
      }

      yield return new WaitForSeconds(0.5f);

      visibleTutorial(false);
    }
  
    /// <summary>
    /// Does nothing if tutorialSwitch is off or no blocker is set.
    /// </summary>
    public void visibleTutorial(bool visible)
    {
      if (tutorialSwitch && blocker != null)
      {
        blocker.SetActive(visible);
      }
    }

    public void switchOffTutorial()
    {

      visibleTutorial(false);
      tutorialing = false;
    }

    public void switchOnTutorial()
    {
      visibleTutorial(true);
      tutorialing = true;
    }
  }
}
