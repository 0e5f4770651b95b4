// Stand-in for Unity IAP (UnityEngine.Purchasing): there is no store here, so billing answers unpaid. The store lists
// the products the game's buttons offer, and every purchase a button starts fails (its onPurchaseFailed is invoked
// with a PurchaseFailureReason). Only a test's own call to IAPButtonStoreManager.CompletePurchaseForTest makes one
// succeed; nothing in the game or the start calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Purchasing
{
	public enum ProductType
	{
		Consumable,
		Subscription
	}

	public enum PurchaseFailureReason
	{
		PurchasingUnavailable,
		SignatureInvalid
	}

	public class ProductDefinition
	{
		public string id { get; private set; }
		public string storeSpecificId { get; private set; }
		public ProductType type { get; private set; }

		public ProductDefinition(string id, string storeSpecificId, ProductType type)
		{
			this.id = id;
			this.storeSpecificId = storeSpecificId;
			this.type = type;
		}
	}

	public class Product
	{
		public ProductDefinition definition { get; private set; }
		public string receipt { get; internal set; }
		public string transactionID { get; internal set; }

		internal Product(ProductDefinition definition) { this.definition = definition; }
	}

	public interface IStoreController
	{
		/// <summary>The products the game's buttons offer.</summary>
		Product[] products { get; }

		void ConfirmPendingPurchase(Product product);
	}

	public class IAPButton : MonoBehaviour
	{
		[Serializable]
		public class OnPurchaseCompletedEvent : UnityEvent<Product>
		{
		}

		[Serializable]
		public class OnPurchaseFailedEvent : UnityEventBase
		{
			[NonSerialized] readonly List<Action<Product, PurchaseFailureReason>> listeners = new List<Action<Product, PurchaseFailureReason>>();

			public void AddListener(Action<Product, PurchaseFailureReason> call) { listeners.Add(call); }

			/// <summary>
			/// Calls only listeners added by AddListener. Persistent ones set in the Inspector,
			/// which UnityEvent would also call, are not called here.
			/// </summary>
			public void Invoke(Product product, PurchaseFailureReason reason)
			{
				foreach (Action<Product, PurchaseFailureReason> call in listeners.ToArray())
					call(product, reason);
			}
		}

		public string productId = "";
		public Text titleText;
		public OnPurchaseCompletedEvent onPurchaseComplete = new OnPurchaseCompletedEvent();
		public OnPurchaseFailedEvent onPurchaseFailed = new OnPurchaseFailedEvent();

		void Start()
		{
			// The store lists a product only once a button for it has started, whereas Unity IAP
			// lists its catalog's products.
			IAPButtonStoreManager.Instance.Offer(productId);
			Button button = GetComponent<Button>();
			if (button != null)
				button.onClick.AddListener(PurchaseProduct);
		}

		/// <summary>What a tap on the button does: asks the store for its product, and the store refuses.</summary>
		public void PurchaseProduct()
		{
			onPurchaseFailed.Invoke(IAPButtonStoreManager.Instance.Offer(productId), PurchaseFailureReason.PurchasingUnavailable);
		}

		public class IAPButtonStoreManager
		{
			sealed class Store : IStoreController
			{
				internal readonly Dictionary<string, Product> offered = new Dictionary<string, Product>();

				public Product[] products { get { return offered.Values.ToArray(); } }

				/// <summary>The store keeps no purchases, so there is nothing to confirm.</summary>
				public void ConfirmPendingPurchase(Product product) { }
			}

			static IAPButtonStoreManager instance;
			readonly Store store = new Store();

			public static IAPButtonStoreManager Instance { get { return instance ?? (instance = new IAPButtonStoreManager()); } }

			public IStoreController StoreController { get { return store; } }

			internal Product Offer(string productId)
			{
				if (!store.offered.TryGetValue(productId, out Product product))
					store.offered[productId] = product = new Product(new ProductDefinition(productId, productId, ProductType.Consumable));
				return product;
			}

			/// <summary>For tests only: the button's purchase succeeds with the given receipt, and its onPurchaseComplete is invoked.</summary>
			public Product CompletePurchaseForTest(IAPButton button, string receipt, string transactionID)
			{
				Product product = Offer(button.productId);
				product.receipt = receipt;
				product.transactionID = transactionID;
				button.onPurchaseComplete.Invoke(product);
				return product;
			}
		}
	}
}
