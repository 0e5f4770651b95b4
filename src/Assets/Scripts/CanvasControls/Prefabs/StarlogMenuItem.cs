/*
 * Drives one battle log entry. It holds the battle and its UI pieces, and its button handlers pass
 * the battle to static fields on BattleManager or InspectSceneController before asking
 * MainSceneUIManager to switch scene.
 */
using UnityEngine;
using UnityEngine.UI;
using SmartLocalization;

namespace PixelStarships
{
    public class StarlogMenuItem : MonoBehaviour
{
    public Battle battle;

	public GameObject replayButton;
	public GameObject inspectButton;
	public GameObject shareButton;
	public GameObject revengeButton;

    public Text infoText;

	public GameObject resultPanel;
	public Text resultText;
	public Text mineralText;
	public Text gasText;
	public Text trophyText;
	public GameObject challengeResultPanel;
	public GameObject challengeResultIcon;

	void OnEnable(){
		// Revenge is offered only for a PvP battle with no challenge design that was won by
		// another ship attacking the player's ship.
		if (battle.ChallengeDesign == null && battle.BattleType == BattleType.PVP && battle.OutcomeType == OutcomeType.AttackerWon
			&& battle.AttackingShipId != SingletonManager<ShipManager>.Instance.playerShip.ship.ShipId 
			&& battle.DefendingShipId == SingletonManager<ShipManager>.Instance.playerShip.ship.ShipId) {
			revengeButton.SetActive (true);
		}
	}

	public void ViewReplay(){
		BattleManager.replayId = battle.BattleId;
		BattleManager.revengeBattle = null;
		TempSingleton<MainSceneUIManager>.Instance.GoToScene ("BattleScene");
	}

	public void InspectShip(){
		// Inspects the opponent: the defender's user when the player's ship attacked, otherwise
		// the attacker's user.
		InspectSceneController.inspectedUserId = battle.AttackingShipId == SingletonManager<ShipManager>.Instance.playerShip.ShipId ? battle.DefendingUserId : battle.AttackingUserId;
		TempSingleton<MainSceneUIManager>.Instance.GoToScene ("InspectScene");
	}

	public void ShareReplay(){
		TempSingleton<MainSceneUIManager>.Instance.ShareReplay (battle);
	}

	public void Revenge(){
		// Revenge and ViewReplay set replayId and revengeBattle in opposite ways, so neither
		// leaves the other's value behind.
		BattleManager.replayId = 0;
		BattleManager.revengeBattle = battle;
		TempSingleton<MainSceneUIManager>.Instance.GoToScene ("BattleScene");
	}
}
}
