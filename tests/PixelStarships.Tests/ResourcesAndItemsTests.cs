using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PixelStarships.Tests
{
	public class ResourcesAndItemsTests
	{
		/// <summary>A tap on a room or an inventory item: its EventTrigger, as the game wired it.</summary>
		static void Tap(Component target)
		{
			target.GetComponent<EventTrigger>().Execute(EventTriggerType.PointerClick, new PointerEventData(EventSystem.current));
		}

		static RoomEntity Room(GameRun run, RoomType type)
		{
			return run.MainScene.playerShipEntity.roomEntities.First(r => r.room.RoomDesign.RoomType == type);
		}

		static EquipmentInventoryItem Inventory(string name)
		{
			return Object.FindObjectsOfType<EquipmentInventoryItem>().First(e => e.item.ItemDesign.ItemDesignName == name);
		}

		[Fact]
		public void StarbuxPackPurchaseFailsUnpaidWhileCollectingAndFillingMineralsWork()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				Ship ship = run.MainScene.playerShipEntity.ship;
				User user = SingletonManager<UserManager>.Instance.user;

				run.Do("call ItemEntity.CollectResources", "frames 3");
				Assert.Equal(600, ship.TotalMinerals);
				Assert.Contains("+100", run.Screen());

				run.Do("call MainSceneUIManager.OpenBankMenu", "frames 60", "call IAPButtonExtended.PurchaseProduct", "frames 30");
				Assert.Contains("Vault of Starbux", run.Screen());
				Assert.Equal(1000, user.Credits);

				run.Do("call BankMenuPanel.CloseMenu", "frames 30", "call MainSceneUIManager.ShowResourceSubMenu 2", "call MainSceneUIManager.ResourceSubMenuButtonClicked", "frames 5");
				Assert.Contains("Acquire 5400 Minerals using 54 Starbux?", run.Screen());
				run.Do("call OptionPanelControoler.ButtonClicked true", "frames 60");
				Assert.Equal(6000, ship.TotalMinerals);
				Assert.Equal(45, user.Credits);
				Assert.Contains("6K", run.Screen());
			}
		}

		[Fact]
		public void AFillTheServerRefusesShowsItsErrorAndChangesNothing()
		{
			using (var run = new GameRun(data => System.IO.File.Delete(Path.Combine(data, "UserService", "BuyItemWithStarbux.xml"))))
			{
				run.ToMainScene();
				run.Do("call MainSceneUIManager.ShowResourceSubMenu 2", "call MainSceneUIManager.ResourceSubMenuButtonClicked", "call OptionPanelControoler.ButtonClicked true", "frames 60");
				Assert.Contains("Oops", run.Screen());
				Assert.Contains("UserService/BuyItemWithStarbux is not answered by this server.", run.Screen());
				Assert.Equal(500, run.MainScene.playerShipEntity.ship.TotalMinerals);
				Assert.Equal(1000, SingletonManager<UserManager>.Instance.user.Credits);
			}
		}

		[Fact]
		public void ResearchStartsInTheLabAndItsTimerShows()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				Tap(Room(run, RoomType.Research));
				run.Do("frames 30", "call MainSceneUIManager.ShowResearchMenu", "frames 60");
				Assert.Contains("Concurrent Construction", run.Screen());

				run.Do("call ResearchMenuPanel.BuyResearch", "frames 60");
				Research research = SingletonManager<ResearchManager>.Instance.GetCurrentResearch();
				Assert.Equal(1, research.ResearchId);
				Assert.Equal(400, run.MainScene.playerShipEntity.ship.TotalGas);
				Assert.Matches("(?m)^5[0-9]s$", run.Screen());
			}
		}

		[Fact]
		public void AmmoCraftingQueuesAMissileForItsMinerals()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				RoomEntity launcher = Room(run, RoomType.Missile);
				Tap(launcher);
				run.Do("frames 30", "call MainSceneUIManager.ShowAmmoCraftingMenu", "frames 60");
				Assert.Contains("Queue limit: 0/3, Storage limit: 5/10", run.Screen());

				run.Do("call AmmoCraftingMenuPanel.CraftItem 0", "frames 60");
				Assert.Contains("Queue limit: 1/3, Storage limit: 6/10", run.Screen());
				Assert.Equal("5", launcher.room.ManufactureItemDesignIds);
				Assert.Equal(450, run.MainScene.playerShipEntity.ship.TotalMinerals);
				Assert.DoesNotContain("Oops", run.Screen());
			}
		}

		[Fact]
		public void ItemsAreUsedSoldCombinedEjectedAndBoughtOnTheMarket()
		{
			using (var run = new GameRun())
			{
				run.ToMainScene();
				Ship ship = run.MainScene.playerShipEntity.ship;
				EquipmentInventoryItem pack = Inventory("Mineral Pack");

				Tap(pack);
				run.Do("frames 30", "call ItemOptionsMenuPanel.ShowActivatePanel", "call ItemOptionsMenuPanel.ActivateItem", "frames 30");
				Assert.Equal(600, ship.TotalMinerals);
				Assert.Equal(1, pack.item.Quantity);

				Tap(Inventory("Helmet"));
				run.Do("frames 30", "call ItemOptionsMenuPanel.ShowSellMenu", "frames 30", "call SellItemMenuPanel.ConfirmItemSale", "call OptionPanelControoler.ButtonClicked true", "frames 60");
				Assert.Contains("Item added to the marketplace!", run.Screen());

				run.Do("call MainSceneUIManager.HidePopupPanel");
				Tap(Inventory("Helmet"));
				run.Do("frames 30", "call ItemOptionsMenuPanel.ShowUpgradePanel", "frames 5");
				Assert.Contains("1/1", run.Screen());
				run.Do("call ItemOptionsMenuPanel.CombineItems", "frames 60");
				Assert.Contains("Helmet Mk2 has been successfully created!", run.Screen());
				Assert.Equal(1, ship.GetItemByItemDesignId(21).Quantity);

				run.Do("call MainSceneUIManager.HidePopupPanel", "call ItemOptionsMenuPanel.CloseMenu");
				TempSingleton<MainSceneUIManager>.Instance.AskToEjectEquipment(pack);
				run.Do("frames 30", "call EjectionMenuPanel.ConfirmEjection", "frames 60");
				Assert.Equal(0, pack.item.Quantity);

				run.Do("call MainSceneUIManager.ShowResourceSubMenu 4", "call MainSceneUIManager.ResourceSubMenuButtonClicked", "frames 90", "call MarketChatCell.BuyButtonPressed", "frames 10");
				Assert.Contains("Buy Laser Pistol for 300 mineral?", run.Screen());
				run.Do("call OptionPanelControoler.ButtonClicked true", "frames 60");
				Assert.Equal(300, ship.TotalMinerals);
				Assert.Contains("Unavailable", run.Screen());
			}
		}
	}
}
