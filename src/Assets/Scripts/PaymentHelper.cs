using System;
using UnityEngine.Purchasing;

namespace PixelStarships
{
    /// <summary>
    /// The player's balances on this device: starbux (the user's credits), minerals and gas (the ship's).
    /// Payments and purchases are made on the game's server; this keeps the balances shown in step with what it
    /// accepted. A deposit follows only a store purchase the server confirmed.
    /// </summary>
    public class PaymentHelper : SingletonManager<PaymentHelper>
    {
        /// <summary>Answers null when the player can pay the amount, else a message saying what is missing.</summary>
        public void AutoPayment(CurrencyType currencyType, int amount, Action<ServerMessage> endAction)
        {
            endAction(CanPay(currencyType, amount) ? null : new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Not enough resources")));
        }

        /// <summary>Takes a payment the server accepted off the player's balance.</summary>
        public void MakeAPayment(CurrencyType currencyType, int amount, Action<ServerMessage> endAction)
        {
            if (!CanPay(currencyType, amount))
            {
                endAction(new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Not enough resources")));
                return;
            }
            AddToBalance(currencyType, -amount);
            endAction(null);
        }

        public void MakeADeposit(CurrencyType currencyType, int amount)
        {
            AddToBalance(currencyType, amount);
        }

        /// <summary>The starbux a store product holds: the number its store id ends with (e.g. "starbux500"); none for a subscription.</summary>
        public int GetStarbuxAmountForStoreProduct(Product product)
        {
            if (product.definition.type == ProductType.Subscription)
                return 0;
            string id = product.definition.storeSpecificId ?? string.Empty;
            int start = id.Length;
            while (start > 0 && char.IsDigit(id[start - 1]))
                start--;
            int amount;
            return int.TryParse(id.Substring(start), out amount) ? amount : 0;
        }

        bool CanPay(CurrencyType currencyType, int amount)
        {
            switch (currencyType)
            {
                case CurrencyType.Starbux:
                    return SingletonManager<UserManager>.Instance.user.Credits >= amount;
                case CurrencyType.Mineral:
                    return SingletonManager<ShipManager>.Instance.playerShip.TotalMinerals >= amount;
                case CurrencyType.Gas:
                    return SingletonManager<ShipManager>.Instance.playerShip.TotalGas >= amount;
                default:
                    return false;
            }
        }

        void AddToBalance(CurrencyType currencyType, int amount)
        {
            switch (currencyType)
            {
                case CurrencyType.Starbux:
                    SingletonManager<UserManager>.Instance.user.Credits += amount;
                    break;
                case CurrencyType.Mineral:
                    SingletonManager<ShipManager>.Instance.playerShip.TotalMinerals += amount;
                    break;
                case CurrencyType.Gas:
                    SingletonManager<ShipManager>.Instance.playerShip.TotalGas += amount;
                    break;
            }
        }
    }
}
