/*
 * Connects the point-of-sale front to a remote loyalty HTTP API and exposes it as two payment
 * processors. The static Lornenia class wraps each endpoint through POST, which returns the raw
 * response text or, on failure, null plus a message in its out parameter; every wrapper treats a
 * non-empty error as failure and otherwise deserializes the text. LorneniaPaymentProcessor runs a
 * bonus-point payment: CollectData binds a client, asks how many points to spend and keeps them
 * per order in TormeTix.Storage; OnPaymentAdded and Pay then read that stored data. CollectData
 * must therefore run first: Pay throws and OnPaymentAdded does nothing when no data exists.
 * LorneniaDiscountPaymentProcessor rejects manual addition and otherwise does nothing or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.TormeTix
{
    /// <summary>
    /// Thin client for the loyalty API; server address, token, company and terminal ids all come
    /// from application settings, so each call reflects their current values.
    /// </summary>
    public static class Lornenia
    {
        /// <summary>
        /// Returns the response body on success with error set to null. On failure it returns null
        /// and fills error: with the server's JSON "origin_message", with the raw error body, or
        /// with the exception text. Only a failure without a response body also shows an error
        /// message to the cashier. No caller here overrides the HTTP method.
        /// </summary>
        private static string POST(object request, string path, out string error, string method = "POST")
        {
            try
            {
                // Null properties are dropped, so for example a PaymentRequest without a
                // confirmation code sends no "code" key at all. Indented output puts each property
                // on its own line, which keeps the masking regex below from running past one
                // value.
                string req = JsonConvert.SerializeObject(request, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.Indented
                });
                // Trimming both sides ensures exactly one slash at the join: a server value ending
                // in "api/" plus path "/cashier/current" gives "api/cashier/current".
                var url = $"{Properties.Settings.Default.server.TrimEnd('/')}/{path.TrimStart('/')}";
                var client = new WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("Authorization", $"Bearer {Properties.Settings.Default.api_token}");
                client.Headers.Add("User-Agent", "iiko");
                client.Encoding = Encoding.UTF8;
                PluginContext.Log.Info(url);
                // Replaces the values of "pan" and "pan_hash" with "***" before logging; because
                // "." does not match a newline and each property is on its own line, only that
                // line is masked.
                PluginContext.Log.Info(System.Text.RegularExpressions.Regex.Replace(req, "(\"pan(_hash)?\": )\".*\"", "$1\"***\""));
                // UploadString throws WebException for a non-success status, which lands in the
                // catch below together with network failures.
                var response = client.UploadString(url, method, req);
                PluginContext.Log.Info(response);
                error = null;
                return response;
            }
            catch (WebException ex)
            {
                // Response is null when no HTTP reply arrived (for example a connection failure),
                // so the error body cannot be read and the exception message is used instead.
                var stream = ex.Response?.GetResponseStream();
                if (stream != null)
                {
                    string resp = new System.IO.StreamReader(stream).ReadToEnd();
                    PluginContext.Log.Info(resp);
                    // Only bodies that look like a JSON object are parsed; if "origin_message" is
                    // absent, GetValue gives null and the whole body becomes the error.
                    if (resp.StartsWith(@"{"))
                    {
                        error = JsonConvert.DeserializeObject<JObject>(resp).GetValue("origin_message")?.ToString() ?? resp;
                        return null;
                    }

                    error = resp;
                    return null;
                }

                error = ex.Message;
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, TormeTix.PluginName);
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns true exactly when POST reported no error; the response body is ignored.
        /// </summary>
        internal static bool ClientPan(int user_id, string pan, out string error)
        {
            POST(new { pan }, $"/clients/{user_id}/pan", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Posts an empty JSON object and parses the reply as CompanyResponse; null whenever error
        /// is set.
        /// </summary>
        public static CompanyResponse CashierCurrent(out string error)
        {
            var resp = POST(new { }, "/cashier/current", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<CompanyResponse>(resp);
        }

        /// <summary>
        /// Success is judged only by the absence of an error; the response body is not read.
        /// </summary>
        public static bool CheckPlaceSettings(CheckPlaceSettingRequest request, out string error)
        {
            POST(request, @"/cashier/check-place-settings", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return false;
            }
            return true;
        }

        public static ClientResponse ClientsIdentity(ClientRequest request, out string error)
        {
            var resp = POST(request, @"/clients/identity", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ClientResponse>(resp);
        }

        /// <summary>
        /// The response is returned untyped as a JObject, so callers must read fields by name.
        /// </summary>
        public static object Confirm(string order, ConfirmRequest request, out string error)
        {
            var resp = POST(request, $"/orders/{order}/completed", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<JObject>(resp);
        }

        /// <summary>
        /// Always sends refund = true together with the receipt lines; the caller has to inspect
        /// error itself, since nothing is returned.
        /// </summary>
        public static void Cancel(string receipt_uuid, List<Item> items, out string error)
        {
            POST(new { items, refund = true }, $"/orders/cancelled/{receipt_uuid}", out error);
        }

        /// <summary>
        /// The company id from settings is part of the path, so a wrong setting changes which
        /// company receives the preorder.
        /// </summary>
        internal static PreorderResponse Precheque(PreorderRequest request, out string error)
        {
            var resp = POST(request, $"/companies/{Properties.Settings.Default.company_id}/clients/preorder", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<PreorderResponse>(resp);
        }

        /// <summary>
        /// Posts the order for the given user under the configured company; used by
        /// LorneniaPaymentProcessor.Pay.
        /// </summary>
        public static PaymentResponse Payment(int user_id, PaymentRequest request, out string error)
        {
            var resp = POST(request, $"/companies/{Properties.Settings.Default.company_id}/clients/{user_id}/order", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<PaymentResponse>(resp);
        }

        /// <summary>
        /// Accepts any serializable object as the body and parses the reply as PaymentResponse.
        /// </summary>
        public static PaymentResponse SendCheque(object request, out string error)
        {
            var resp = POST(request, $"/order-details", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<PaymentResponse>(resp);
        }

        /// <summary>
        /// Requests a confirmation code for a point write-off; the returned code_id is sent back
        /// with the payment.
        /// </summary>
        internal static ConfirmCodeResponse SendPaymentConfirmCode(int client, PaymentConfirmCodeRequest request, out string error)
        {
            var resp = POST(request, $"/clients/{client}/send-confirm-code", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ConfirmCodeResponse>(resp);
        }

        public static ConfirmCodeResponse SendConfirmCode(SendConfirmCodeRequest request, out string error)
        {
            var resp = POST(request, $"/clients/registration/send-confirm-code", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ConfirmCodeResponse>(resp);
        }

        /// <summary>
        /// Posts the ConfirmCodeResponse obtained from SendConfirmCode back to the registration
        /// endpoint and parses the created client.
        /// </summary>
        public static ClientResponse Register(ConfirmCodeResponse request, out string error)
        {
            var resp = POST(request, $"/clients/registration/", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ClientResponse>(resp);
        }
    }

    /// <summary>
    /// Payment type that cannot be added by the cashier, since CollectData always throws; every
    /// handler besides the two silent-return ones is empty or returns false.
    /// </summary>
    public class LorneniaDiscountPaymentProcessor : IPaymentProcessor
    {
        public string PaymentSystemKey => "LorneniaDiscount";
        public string PaymentSystemName => "LorneniaDiscount";

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Throwing here aborts adding this payment type by hand.
            throw new PaymentActionFailedException("Нельзя добавлять вручную");
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, 
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, 
            IPaymentDataContext context)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Silent returns are not supported and raise NotImplementedException.
            throw new NotImplementedException();
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Bonus-point payment type; per-order state lives in TormeTix.Storage as LorneniaData, holding
    /// client, preorder, bonus, payment_response and refunded.
    /// </summary>
    public class LorneniaPaymentProcessor : IPaymentProcessor
    {
        public string PaymentSystemKey => "Lornenia";
        public string PaymentSystemName => "Lornenia";

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Ensures a bound client and a chosen point amount exist for the order. Without stored
        /// data it binds or registers a client first; with data it reuses the cached preorder when
        /// present. Both branches then query the maximum points, ask the cashier, clamp the answer
        /// and fetch a new preorder that reflects the chosen amount before saving.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var data = TormeTix.Storage.GetData(orderId);
            var order = PluginContext.Operations.GetOrderById(orderId);
            if (data == null)
            {
                var client = TormeTix.CheckinOrRegister((order, PluginContext.Operations, viewManager), null);
                // A null client means identification or registration did not complete, so the
                // payment cannot go on.
                if (client == null)
                {
                    throw new PaymentActionFailedException("Клиент не привязан");
                }
                TormeTix.Storage.AddData(new LorneniaData
                {
                    orderId = orderId,
                    client = client
                });
                data = TormeTix.Storage.GetData(orderId);
                var resp_precheque = Helper.Precheque(data, order, out var err);
                data.preorder = resp_precheque;
                // A negative max_points is taken as "no points can be written off" and stops the
                // payment.
                if (resp_precheque.max_points < 0)
                {
                    throw new PaymentActionFailedException("Невозможно списать бонусы");
                }
                // The "as" cast yields null for any result other than a number, so a cancelled
                // dialog lands in the null check below.
                var bonus = (viewManager.ShowInputDialog($"Максимальное количество баллов: {resp_precheque.max_points}\r\nСколько списываем?", InputDialogTypes.NumberAll) as NumberInputDialogResult)?.Number;
                if (bonus == null)
                {
                    throw new PaymentActionFailedException("Операция отменена");
                }
                // Clamps to the allowed maximum and floors at zero: with max_points 150, an input
                // of 200 becomes 150 and an input of -5 becomes 0.
                data.bonus = Math.Min(bonus.Value, data.preorder.max_points);
                if (data.bonus <= 0)
                {
                    data.bonus = 0;
                }

                // Second preorder with the chosen bonus; its max_discount and needs_code are what
                // OnPaymentAdded and Pay later read.
                resp_precheque = Helper.Precheque(data, order, out err);
                data.preorder = resp_precheque;
                TormeTix.Storage.Save();
            }
            else
            {
                // A preorder cached by an earlier CollectData avoids a server call; otherwise one
                // is fetched with the stored data.
                var resp_precheque = data.preorder ?? Helper.Precheque(data, order, out var err);
                if (resp_precheque.max_points < 0)
                {
                    throw new PaymentActionFailedException("Невозможно списать бонусы");
                }
                var bonus = (viewManager.ShowInputDialog($"Максимальное количество баллов: {resp_precheque.max_points}\r\nСколько списываем?", InputDialogTypes.NumberAll) as NumberInputDialogResult)?.Number;
                if (bonus == null)
                {
                    throw new PaymentActionFailedException("Операция отменена");
                }
                data.bonus = Math.Min(bonus.Value, resp_precheque.max_points);
                if (data.bonus <= 0)
                {
                    data.bonus = 0;
                }

                resp_precheque = Helper.Precheque(data, order, out err);
                data.preorder = resp_precheque;
                TormeTix.Storage.Save();
            }

            // A zero amount is saved first and then cancels the operation, so no payment item is
            // created.
            if (data.bonus <= 0)
            {
                throw new PaymentActionFailedException("Операция отменена");
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, 
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, 
            IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, 
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Does nothing for orders without stored data. Otherwise it applies the bonus to
        /// TormeTix.PaymentType and max_discount divided by 100 to TormeTix.DiscountPaymentType,
        /// passing each value three times to Helper.SetType; for example, max_discount 2500 gives
        /// 25.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, 
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var data = TormeTix.Storage.GetData(order.Id);
            if (data == null)
            {
                return;
            }
            var preorder = data.preorder;
            PluginContext.Log.Info("Set discount: "+preorder.max_discount.ToString());
            Helper.SetType(TormeTix.PaymentType, order.Id, data.bonus, data.bonus, data.bonus, operationService);
            Helper.SetType(TormeTix.DiscountPaymentType, order.Id, preorder.max_discount / 100, preorder.max_discount / 100, preorder.max_discount / 100, operationService);
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, 
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, 
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Posts the point payment. A failure of any kind comes out as PaymentActionFailedException
        /// so the host can report it, and data.bonus and payment_response are updated only when the
        /// server accepts.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, 
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, 
            IPaymentDataContext context)
        {
            try
            {
                string error = null;
                var data = TormeTix.Storage.GetData(order.Id);
                if (data == null)
                {
                    throw new PaymentActionFailedException("Error");
                }

                string code = null;
                int? code_id = null;
                // When the preorder demands a code, one is requested for (int)sum points (150.75
                // becomes 150) and then typed in by the cashier; a cancelled dialog leaves code
                // null, so it is omitted from the request.
                if (data.preorder.needs_code)
                {
                    var re = Lornenia.SendPaymentConfirmCode(data.client.user_id, new PaymentConfirmCodeRequest
                    {
                        terminal_id = Properties.Settings.Default.terminal_id,
                        points = (int)sum,
                    }, out error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        throw new PaymentActionFailedException(error);
                    }

                    code_id = re.code_id;
                    code = (viewManager.ShowExtendedInputDialog(
                        "Введите код подтверждения",
                        "",
                        new ExtendedInputDialogSettings
                        {
                            TabTitleNumericString = "Код",
                            NumericInputMode = NumericInputMode.Digit
                        }) as StringInputDialogResult)?.Result;

                }
                var items = Helper.GetLines(order);
                // The sum excludes alcohol lines: lines of 100 and 40 where the 40 is alcohol give
                // sum 100, while items still lists both.
                var resp = Lornenia.Payment(data.client.user_id, new PaymentRequest
                {
                    sum = items.Where(x => !x.is_alcohol).Sum(x=>x.sum),
                    code = code,
                    code_id = code_id,
                    items = items,
                    points = (int)sum,
                    terminal_id = Properties.Settings.Default.terminal_id,
                    tips_link = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "TipsLink")
                }, out error);

                if (!string.IsNullOrEmpty(error))
                {
                    throw new PaymentActionFailedException(error);
                }

                // Overwrites the amount chosen in CollectData with the sum actually paid.
                data.bonus = sum;
                data.payment_response = resp;
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, 
            IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Cancels the whole order on the server with refund and the order's current lines; orderId
        /// must have a value, and stored data must exist for refunded to be set. Any server error
        /// throws before the flag changes.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, 
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var data = TormeTix.Storage.GetData(orderId.Value);
            Lornenia.Cancel(orderId.ToString(), Helper.GetLines(PluginContext.Operations.GetOrderById(orderId.Value)), out var err);
            if (!string.IsNullOrEmpty(err))
            {
                throw new PaymentActionFailedException(err);
            }
            data.refunded = true;
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, 
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Silent and order-less returns are not supported for this payment type.
            throw new NotImplementedException();
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, 
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotImplementedException();
        }
    }
}
