/*
 * Runs as a front-office plugin that links restaurant orders to Lornenia loyalty clients and turns
 * the client's allowed discount into a payment on the order. The constructor starts a WPF
 * dispatcher if the host has none, opens the per-order Storage, and registers two payment
 * processors, a settings menu button, a cheque task processor, an order-screen button and two
 * notification handlers, pushing each returned handle on a stack that Dispose pops. Card swipes
 * and the order button both lead to CheckinClient, which finds or registers a client, saves it in
 * Storage under the order id and shows UserWindow. When the cashier opens the payment screen, a
 * stored client triggers a precheque, and its max_discount is set on the discount payment type.
 * Init checks the cashier and place settings remotely at start-up and again after the settings
 * dialog.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.TormeTix.Properties;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Devices;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;

namespace Resto.Front.Api.TormeTix
{
    /// <summary>
    /// Entry point for the plugin: one instance is built by the host and later disposed, while most
    /// helpers are static and share the static Storage and order_pos.
    /// </summary>
    [PluginLicenseModuleId(82076818)]
    public class TormeTix : IFrontPlugin
    {
        /// <summary>
        /// Used as the payment type name looked up by PaymentType, as the title of several popups,
        /// and as the source name of start-up error messages.
        /// </summary>
        internal static readonly string PluginName = "Lornenia";
        /// <summary>
        /// Maps each order id to the name of the point of sale it last went to the payment screen
        /// from; a later visit overwrites the earlier name.
        /// </summary>
        public static Dictionary<Guid, string> order_pos = new Dictionary<Guid, string>();

        /// <summary>
        /// Holds every registration and subscription handle so that Dispose can release them in
        /// reverse order.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        private bool settings_correct;

        /// <summary>
        /// Per-order client data kept in "data.json"; assigned in the constructor, so static
        /// helpers must not run before the plugin is built.
        /// </summary>
        public static ListStorage<LorneniaData> Storage { get; set; }

        /// <summary>
        /// First active payment type registered under PluginName, or null when there is none.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes(PluginName).FirstOrDefault();

        /// <summary>
        /// Payment type that NavigatingToPaymentScreen fills with the precheque discount; null when
        /// no active "LorneniaDiscount" type exists.
        /// </summary>
        public static IPaymentType DiscountPaymentType => PluginContext.Operations.GetActivePaymentTypes("LorneniaDiscount").FirstOrDefault();

        public TormeTix()
        {
            // Must run first, because later handlers show windows through
            // Application.Current.Dispatcher.
            InitializeUiDispatcher();

            Storage = new ListStorage<LorneniaData>("data.json");

            subscriptions = new Stack<IDisposable>();
            var lorneniaPaymentProcessor = new LorneniaPaymentProcessor();
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(lorneniaPaymentProcessor, false, default(FiscalPaymentTypeGroup)));

            var lorneniaDiscountPaymentProcessor = new LorneniaDiscountPaymentProcessor();
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(lorneniaDiscountPaymentProcessor, false, default(FiscalPaymentTypeGroup)));
            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("LorneniaLoyalty: Настройка", SettingsButtonClick));
            subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));
            subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("Lornenia", ButtonClick, null));

            subscriptions.Push(PluginContext.Notifications.OrderEditCardSlided.Subscribe(CardSlided));

            subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen));

            string error_message;
            // A failed check does not stop registration; the handlers stay active and the error is
            // only posted as a message.
            settings_correct = Init(out error_message);
            if (!String.IsNullOrEmpty(error_message))
            {
                PluginContext.Operations.AddErrorMessage(String.Format("Lornenia: {0}", error_message), PluginName);
            }

        }

        /// <summary>
        /// Lets a user whose role name appears in Settings.Default.roles enter the token, company,
        /// place and terminal ids; other users only see a notice. The printer part of ctx is not
        /// read, so callers may pass null for it.
        /// </summary>
        private static void SettingsButtonClick((IViewManager viewManager, IReceiptPrinter printer) ctx)
        {
            try
            {
                var roles_names = PluginContext.Operations.GetCurrentUser().GetUserRoles().Select(a => a.Name);
                PluginContext.Log.Info(JsonConvert.SerializeObject(roles_names));
                // Any single shared role name grants access; for example, a user with roles
                // "Cashier" and "Manager" passes if roles contains "Manager".
                bool is_admin = (Settings.Default.roles.OfType<string>().Intersect(roles_names).Count() > 0);
                if (is_admin)
                {
                    bool result = ctx.viewManager.ShowYesNoPopup("LorneniaLoyalty", $"Внимание! Плагин LorneniaLoyalty не настроен.\r\nДля корректной работы плагина проверьте параметры токена авторизации, идентификатора компании и идентификатора ресторана", "Настройки", "Ок");
                    // True is the "Настройки" button; "Ок" closes the dialog without changes.
                    if (result)
                    {
                        string api_token = ctx.viewManager.ShowKeyboard("Введите токен авторизации", Settings.Default.api_token);
                        // An empty or cancelled entry ends the dialog, but values saved by earlier
                        // steps stay saved, because each field is stored right after it is
                        // entered.
                        if (String.IsNullOrEmpty(api_token))
                        {
                            return;
                        }
                        Settings.Default.api_token = api_token;
                        Settings.Default.Save();
                        string company_id = ctx.viewManager.ShowKeyboard("Введите идентификатор компании", Settings.Default.company_id);
                        if (String.IsNullOrEmpty(company_id))
                        {
                            return;
                        }

                        Settings.Default.company_id = company_id;
                        Settings.Default.Save();
                        string place_id = ctx.viewManager.ShowKeyboard("Введите идентификатор места обслуживания", Settings.Default.place_id);
                        if (String.IsNullOrEmpty(place_id))
                        {
                            return;
                        }
                        Settings.Default.place_id = place_id;
                        Settings.Default.Save();
                        string terminal_name = ctx.viewManager.ShowKeyboard("Введите идентификатор терминала", Settings.Default.terminal_id);

                        if (String.IsNullOrEmpty(terminal_name))
                        {
                            return;
                        }
                        Settings.Default.terminal_id = terminal_name;
                        Settings.Default.Save();

                        // Checks the new values against the service at once, so a bad token or id
                        // is reported while the user is still in the dialog.
                        if (!Init(out string error))
                        {
                            ctx.viewManager.ShowErrorPopup(error);
                            return;
                        }
                        else
                        {
                            ctx.viewManager.ShowOkPopup("Lornenia", "Настройка завершена");
                            return;
                        }
                    }
                    
                }
                else
                {
                    ctx.viewManager.ShowOkPopup("LorneniaLoyalty", $"Внимание! Плагин LorneniaLoyalty не настроен.\r\nОбратитесь к вашему менеджеру для завершения настройки плагина", "Ок");
                   
                    return;
                }
            } catch(Exception e)
            {
                // Exceptions are logged and not rethrown, so a failure here never reaches the
                // host's menu code.
                PluginContext.Log.Error(e.ToString());
            }
            
        }

        private void NavigatingToPaymentScreen((IOrder order, IPointOfSale pos, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) ctx)
        {
            // The point-of-sale name is recorded for every order, even one with no loyalty client.
            if (order_pos.ContainsKey(ctx.order.Id))
            {
                order_pos[ctx.order.Id] = ctx.pos.Name;
            }
            else
            {
                order_pos.Add(ctx.order.Id, ctx.pos.Name);
            }
            PluginContext.Log.Info("NavigatingToPaymentScreen");
            var item = Storage.GetData(ctx.order.Id);
            // Orders with no checked-in client get no discount.
            if(item == null)
            {
                return;
            }
            var preorder = Helper.Precheque(item, ctx.order, out var error);
            // The discount is applied only when the precheque returns no error; on failure the
            // order is left as it was.
            if (String.IsNullOrEmpty(error))
            {
                item.preorder = preorder;
                PluginContext.Log.Info($"Set discount: {preorder.max_discount}");
                // max_discount is divided by 100 before use, for example 1500 becomes 15, and the
                // same figure is passed for all three amounts.
                Helper.SetType(DiscountPaymentType, ctx.order.Id, preorder.max_discount/100, preorder.max_discount / 100, preorder.max_discount / 100 , ctx.operationService);
            }
        }

        private bool CardSlided((CardInputDialogResult dialogResult, IOrder order, IOperationService operationService, IViewManager viewManager) ctx)
        {

            PluginContext.Log.Info("CardInput");

            // Passes the swipe result on so that FindClient can use the card data; the returned
            // flag goes back to the card-slide notification.
            return CheckinClient((ctx.order, ctx.operationService, ctx.viewManager), ctx.dialogResult);
        }

        private void ButtonClick((IOrder currentOrder, IOperationService operationService, IViewManager viewManager) ctx)
        {
            // With no dialog result, the client is identified through manual input.
            CheckinClient((ctx.currentOrder, ctx.operationService, ctx.viewManager), null);
        }


        /// <summary>
        /// Returns the client picked or newly registered, or null whenever the user cancels, input
        /// fails or the client already exists.
        /// </summary>
        public static ClientResponse CheckinOrRegister((IOrder currentOrder, IOperationService operationService, IViewManager viewManager) ctx, IInputDialogResult dialogResult)
        {
            var roles_names = PluginContext.Operations.GetCurrentUser().GetUserRoles().Select(a => a.Name);
            bool is_admin = (Settings.Default.roles.OfType<string>().Intersect(roles_names).Count() > 0);
            List<string> buttons = new List<string> { "Авторизовать", "Регистрация" };
            // The third option exists only for admin roles, so index 2 can be chosen only by them.
            if (is_admin) buttons.Add("Настройка");
            int result = ctx.viewManager.ShowChooserPopup("Lornenia", buttons);
            // A chooser result of -1 means the popup was dismissed.
            if (result == -1)
            {
                return null;
            }
            switch (result)
            {
                case 0:
                    {
                        PluginContext.Log.Info("Авторизация клиента");
                        return Helper.FindClient(ctx.viewManager, dialogResult);
                    }
                case 1:
                    {

                        var phone = (ctx.viewManager.ShowExtendedInputDialog("Введите номер телефона", "", new ExtendedInputDialogSettings { EnablePhone = true, TabTitlePhone = "Телефон" }) as PhoneInputDialogResult)?.PhoneNumber;
                        // A non-null answer means the phone is already known, so registration
                        // stops here.
                        ClientResponse client = Lornenia.ClientsIdentity(new ClientRequest { phone = phone }, out var error);
                        if (client != null)
                        {
                            ctx.viewManager.ShowErrorPopup("Клиент уже зарегистрирован");
                            return null;
                        }
                        if (phone == null)
                            return null;
                        string track = null;
                        // Null means Cancel and aborts registration; true asks for a card swipe,
                        // false registers without a card.
                        var method_result = ctx.viewManager.ShowYesNoCancelPopup(PluginName, "Привязать банковскую карту?");
                        if (method_result == null)
                            return null;
                        if (method_result.GetValueOrDefault())
                        {
                            // The card's Track2 string is sent as pan_hash.
                            track = (ctx.viewManager.ShowInputDialog("Сканирование банковской карты ", InputDialogTypes.Card) as CardInputDialogResult)?.Track2;
                            if (track == null)
                                return null;
                        }

                        // Имя 
                        string first_name = GetRussianText(ctx.viewManager, "Введите имя");
                        if (first_name == null)
                            return null;
                        // Фамилия 
                        string last_name = GetRussianText(ctx.viewManager, "Введите фамилию");
                        if (last_name == null)
                            return null;

                        // Дата рождения 
                        DateTime? date = ctx.viewManager.ShowDateNumpadPopup(DateTime.Now, "Введите дату рождения");
                        if (date == null)
                            return null;
                        // Пол 
                        int? sex = ctx.viewManager.ShowChooserPopup(
                            "Выберите пол",
                            new List<string>
                            {
                                "Женский",
                                "Мужской"
                            }
                            );
                        // Cancelling the gender chooser aborts registration.
                        if (sex == -1)
                        {
                            return null;
                        }
                        // Maps the chooser index to the value sent as gender: 0 (Женский) becomes
                        // 1, 1 (Мужской) becomes 2.
                        sex++;
                        

                        // GetRussianText can return an empty string after trimming; those fields
                        // are sent as null rather than "".
                        if (String.IsNullOrEmpty(first_name))
                        {
                            first_name = null;
                        }

                        if (String.IsNullOrEmpty(last_name))
                        {
                            last_name = null;
                        }

                        ConfirmCodeResponse confirm_code = Lornenia.SendConfirmCode(new SendConfirmCodeRequest
                        {
                            gender = sex,
                            birthday = date == null ? null : ((DateTime)date).ToString("yyyy-MM-dd"),
                            first_name = first_name,
                            last_name = last_name,
                            pan_hash = track,
                            phone = phone,
                        }, out error);
                        if (!String.IsNullOrEmpty(error))
                        {
                            ctx.viewManager.ShowErrorPopup(error);
                            return null;
                        }
                        // Compares the code the user types with the code returned by
                        // SendConfirmCode and asks again after each mismatch; an empty entry or a
                        // closed dialog ends registration.
                        while (true)
                        {
                            string sms_code = (ctx.viewManager.ShowExtendedInputDialog("Введите код подтверждения", $"Код подтверждения отправлен пользователю по SMS на номер {phone}", new ExtendedInputDialogSettings { NumericInputMode = NumericInputMode.Default, TabTitleNumericString = "Код подверждения" }) as StringInputDialogResult)?.Result;
                            if (String.IsNullOrEmpty(sms_code))
                            {
                                return null;
                            }

                            if (sms_code != confirm_code.code)
                            {
                                ctx.viewManager.ShowErrorPopup("Код подтврждения неверный");
                                continue;
                            }
                            break;
                        }

                        // The confirmed request object is passed to Register, which returns the
                        // new client.
                        ClientResponse registration = Lornenia.Register(confirm_code, out error);
                        if (!String.IsNullOrEmpty(error))
                        {
                            ctx.viewManager.ShowErrorPopup(error);
                            return null;
                        }
                        else
                        {
                            return registration;
                        }
                    }
                case 2:
                    SettingsButtonClick((ctx.viewManager, null));
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Keeps asking until the trimmed input consists only of Cyrillic letters and hyphens, or
        /// returns null when the keyboard is cancelled.
        /// </summary>
        private static String GetRussianText(IViewManager vm, string text)
        {
            var regex_russian = new Regex(@"[а-яА-ЯеёЕЁ\-]*");
            while (true)
            {
                var value = vm.ShowKeyboard(text, "")?.Trim();

                if (value == null)
                {
                    return null;
                }
                var match = regex_russian.Match(value);
                // The pattern can match an empty string, so Match always succeeds; comparing the
                // match with the whole value rejects partial matches. "Анна-Мария" passes, while
                // "Anna" matches only "" at position 0 and is rejected.
                if (match.Success && match.Groups[0].Value == value)
                {
                    return value;
                }

                vm.ShowErrorPopup("Текст должен включать только русские символы");
            }
        }

        /// <summary>
        /// Returns true once the client window has been shown and false when no client is obtained
        /// or an exception occurs.
        /// </summary>
        private static bool CheckinClient((IOrder currentOrder, IOperationService operationService, IViewManager viewManager) ctx, IInputDialogResult dialogResult)
        {
            LorneniaData item = null;
            try
            {
                item = Storage.GetData(ctx.currentOrder.Id);

                if (item == null)
                {
                    var client = CheckinOrRegister(ctx, dialogResult);
                    if (client == null)
                        return false;
                    
                    // The stored entry is read back so that item refers to the instance held by
                    // Storage.
                    Storage.AddData(new LorneniaData { orderId = ctx.currentOrder.Id, client = client }, true);
                    item = Storage.GetData(ctx.currentOrder.Id);
                }
                  
                bool checkout = false;
                bool withdraw = false;

                // Invoke is synchronous, so the modal window is closed and both flags are read
                // before the code below runs.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var userWindow = new UserWindow(ctx.currentOrder, item.client, ctx.viewManager, ctx.operationService, true);
                    userWindow.ShowDialog();

                    checkout = userWindow.Checkout.GetValueOrDefault();
                    withdraw = userWindow.Withdraw;
                });

                // Checkout removes the order's entry, so the next check-in on that order asks for
                // a client again and the payment screen no longer applies a discount.
                if (checkout)
                {
                    Storage.RemoveData(ctx.currentOrder.Id);
                }

                return true;

            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Succeeds only if both remote calls leave error null or whitespace; the first failure
        /// returns at once with that message in error.
        /// </summary>
        private static bool Init(out string error)
        {
            Lornenia.CashierCurrent(out error);
            if (!String.IsNullOrWhiteSpace(error))
            {
                return false;
            }
            var check_place_request = new CheckPlaceSettingRequest
            {
                company_id = Settings.Default.company_id,
                place_id = Settings.Default.place_id
            };
            Lornenia.CheckPlaceSettings(check_place_request, out error);
            if (!String.IsNullOrWhiteSpace(error))
            {
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            // Handles are popped in reverse order of registration, so the last subscription is
            // released first.
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
            // Called after the subscriptions are released, so no handler can post to the
            // dispatcher once it begins shutting down.
            ShutdownUiDispatcher();
        }

        /// <summary>
        /// Reuses an existing WPF Application when there is one; otherwise starts an STA thread
        /// that runs a new Application and blocks until its Startup event fires, so
        /// Application.Current is set when the method returns.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }
            using (var uiThreadStartedSignal = new System.Threading.ManualResetEvent(false))
            {
                var thread = new System.Threading.Thread(() =>
                {
                    // OnExplicitShutdown keeps the dispatcher running after each plugin window
                    // closes, until ShutdownUiDispatcher is called.
                    var app = new Application {ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        // The handler removes itself after signalling, because the signal object
                        // is disposed once the wait ends.
                        app.Startup -= startupHandler;
                    };

                    app.Startup += startupHandler;
                    app.Run();
                });
                // WPF windows need a single-threaded apartment thread.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                uiThreadStartedSignal.WaitOne();
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // Shuts down the dispatcher of whichever Application is current, returning before the
            // shutdown completes.
            Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }
    }
}
