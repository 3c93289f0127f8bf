// Stands in for iikoFront's plugin API (Resto.Front.Api): only what the plugin calls, with no host behind it.
// The in-memory host in Host.cs plays iikoFront's part.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Devices;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    [PublicAPI]
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static NotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IOperationService
    {
        IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentsSilently, FiscalPaymentTypeGroup fiscalGroup);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback, string iconGeometry);
        void AddErrorMessage(string message, string source);
        IUser GetCurrentUser();
        IRestaurant GetHostRestaurant();
        IOrder GetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IEditSession CreateEditSession();
        ICredentials AuthenticateByPin(string pin);
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
    }

    public class NotificationService
    {
        public Subscription<Func<(CardInputDialogResult dialogResult, IOrder order, IOperationService operationService, IViewManager viewManager), bool>> OrderEditCardSlided { get; }
            = new Subscription<Func<(CardInputDialogResult, IOrder, IOperationService, IViewManager), bool>>();
        public Subscription<Action<(IOrder order, IPointOfSale pos, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)>> NavigatingToPaymentScreen { get; }
            = new Subscription<Action<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>>();
    }

    public class Subscription<THandler>
    {
        /// <summary>
        /// The handler is neither stored nor ever called, and disposing the result does nothing.
        /// iikoFront calls subscribed handlers when the event happens, so code that reacts to cards
        /// or to the payment screen never runs against this stub.
        /// </summary>
        public IDisposable Subscribe(THandler handler) => new Disposable(() => { });
    }

    internal class Disposable : IDisposable
    {
        private readonly Action dispose;

        public Disposable(Action dispose)
        {
            this.dispose = dispose;
        }

        public void Dispose() => dispose();
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public class PublicAPIAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Editors.Stubs;

    public interface IEditSession
    {
        IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItemStub paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IPaymentItemStub
    {
    }
}

namespace Resto.Front.Api.Devices
{
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;

    public interface IChequeTaskProcessor
    {
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
    }
}
