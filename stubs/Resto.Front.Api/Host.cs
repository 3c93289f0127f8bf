// Stands in for iikoFront itself: a plain in-memory host that plays the point-of-sale program's part for the plugin.
// It holds the orders, payment types and cashier, keeps error messages and the log, and answers dialogs from a queue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Devices;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class FrontHost : IOperationService, ILog, IIntegrationService
    {
        private readonly string dataFolder;

        public FrontHost(string dataFolder)
        {
            this.dataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            PluginContext.Operations = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
            PluginContext.Notifications = new NotificationService();
        }

        public List<Order> Orders { get; } = new List<Order>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<string> ErrorMessages { get; } = new List<string>();
        public List<string> LogLines { get; } = new List<string>();
        public Cashier CurrentUser { get; } = new Cashier();

        public string GetDataStorageDirectoryPath() => dataFolder;

        public void Info(string message) => LogLines.Add(message);

        public void Error(string message) => LogLines.Add("ERROR " + message);

        public void AddErrorMessage(string message, string source) => ErrorMessages.Add(message);

        public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) =>
            PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey);

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentsSilently, FiscalPaymentTypeGroup fiscalGroup)
        {
            var type = new PaymentType(paymentProcessor.PaymentSystemName, paymentProcessor.PaymentSystemKey);
            PaymentTypes.Add(type);
            return new Disposable(() => PaymentTypes.Remove(type));
        }

        /// <summary>
        /// The processor is dropped and never called, unlike iikoFront, which calls
        /// AfterDoCheckAction after cheque operations.
        /// </summary>
        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor) => new Disposable(() => { });

        /// <summary>
        /// The button is never shown and the callback never runs, unlike iikoFront, which adds the
        /// button and calls the callback when it is pressed.
        /// </summary>
        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback) => new Disposable(() => { });

        /// <summary>
        /// The order-screen button is likewise never shown and its callback never runs.
        /// </summary>
        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback, string iconGeometry) =>
            new Disposable(() => { });

        public IUser GetCurrentUser() => CurrentUser;

        /// <summary>
        /// The currency is always the fixed text "RUB" here, whatever the data, while iikoFront
        /// reports the restaurant's configured currency.
        /// </summary>
        public IRestaurant GetHostRestaurant() => new Restaurant();

        public IOrder GetOrderById(Guid orderId) => Orders.First(o => o.Id == orderId);

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            ((Order)order).ExternalData.TryGetValue(key, out var value) ? value : null;

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// Any pin, including an empty one, gives credentials here, unlike iikoFront, which checks
        /// the pin against its users.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        /// <summary>
        /// The credentials are ignored and the recorded changes run in the order they were added.
        /// Payment items added in a session therefore have a Sum of 0 and are absent from the order
        /// until this call.
        /// </summary>
        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            foreach (var change in ((EditSession)editSession).Changes)
            {
                change();
            }
        }
    }

    public class ViewManager : IViewManager
    {
        /// <summary>
        /// What the cashier answers, in the order that the dialogs come: a chooser takes the button's text;
        /// a Func&lt;object&gt; is asked at the dialog, for what the cashier only learns then (an SMS code).
        /// </summary>
        public Queue<object> Answers { get; } = new Queue<object>();
        public List<string> Shown { get; } = new List<string>();

        /// <summary>
        /// Each dialog takes the next queued answer, and an empty queue makes Dequeue throw. A
        /// queued value of the wrong type makes the cast throw.
        /// </summary>
        private T Answer<T>(params string[] texts)
        {
            Shown.AddRange(texts);
            var answer = Answers.Dequeue();
            return (T)(answer is Func<object> later ? later() : answer);
        }

        public bool ShowYesNoPopup(string title, string message, string yesButtonText, string noButtonText) => Answer<bool>(title, message);

        public bool? ShowYesNoCancelPopup(string title, string message) => Answer<bool?>(title, message);

        /// <summary>
        /// The popup returns at once without waiting for the cashier, and it takes no answer from
        /// the queue.
        /// </summary>
        public void ShowOkPopup(string title, string message, string okButtonText = null) => Shown.Add(message);

        public void ShowErrorPopup(string message, string title = null) => Shown.Add(message);

        public int ShowChooserPopup(string title, IList<string> buttons) => buttons.IndexOf(Answer<string>(buttons.Prepend(title).ToArray()));

        public string ShowKeyboard(string title, string initialText) => Answer<string>(title);

        public DateTime? ShowDateNumpadPopup(DateTime initialDate, string title) => Answer<DateTime?>(title);

        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes dialogType) => Answer<IInputDialogResult>(title);

        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings) => Answer<IInputDialogResult>(title, hint);
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime? CloseTime { get; set; }
        public decimal ResultSum { get; set; }
        public List<IOrderItem> Items { get; } = new List<IOrderItem>();
        public List<IPaymentItem> Payments { get; } = new List<IPaymentItem>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();

        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }

    /// <summary>A product line, a modifier or a component of a compound line.</summary>
    public class ProductItem : IOrderProductItem, IOrderModifierItem, IOrderCompoundItemComponent
    {
        public ProductItem(string name, decimal price, decimal amount = 1, string category = null)
        {
            Product = new Product { Name = name, Price = price, Category = category == null ? null : new ProductCategory { Name = category } };
            Price = price;
            Amount = amount;
            ResultSum = price * amount;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal Price { get; }
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent { get; set; }
        public bool Deleted { get; set; }
        public List<IOrderModifierItem> Modifiers { get; } = new List<IOrderModifierItem>();

        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => Modifiers;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public class CompoundItem : IOrderCompoundItem
    {
        public decimal Amount { get; set; } = 1;
        public bool Deleted { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public List<IOrderModifierItem> CommonModifiers { get; } = new List<IOrderModifierItem>();

        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
    }

    public class Product : IProduct
    {
        public string Name { get; set; }
        public string Number { get; set; }
        public string Description { get; set; }
        public decimal Price { get; set; }
        public IProductCategory Category { get; set; }
    }

    public class ProductCategory : IProductCategory
    {
        public string Name { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public PaymentType(string name, string paymentSystemKey)
        {
            Name = name;
            PaymentSystemKey = paymentSystemKey;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public string PaymentSystemKey { get; }
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    /// <summary>Keeps an order's changes until the host submits them.</summary>
    public class EditSession : IEditSession
    {
        public List<Action> Changes { get; } = new List<Action>();

        public IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order)
        {
            var item = new PaymentItem { Type = paymentType };
            Changes.Add(() => ((Order)order).Payments.Add(item));
            Changes.Add(() => item.Sum = sum);
            return item;
        }

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItemStub paymentItem, IOrder order) =>
            Changes.Add(() => ((PaymentItem)paymentItem).Sum = sum);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) =>
            Changes.Add(() => ((Order)order).Payments.Remove(paymentItem));
    }

    public class Cashier : IUser
    {
        public List<string> Roles { get; } = new List<string>();

        public IEnumerable<IRole> GetUserRoles() => Roles.Select(name => new Role { Name = name });
    }

    public class Role : IRole
    {
        public string Name { get; set; }
    }

    public class CashRegister : ICashRegisterInfo
    {
        public string Name { get; set; }
    }

    internal class Restaurant : IRestaurant
    {
        public string Currency => "RUB";
    }

    internal class Credentials : ICredentials
    {
    }
}
