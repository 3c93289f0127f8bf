/*
 * Runs after a cash register processes a cheque, syncing the order with the Lornenia calls and
 * keeping per-order progress in TormeTix.Storage. AfterDoCheckAction loads the order and its
 * stored data, then posts a payment, confirmation or cancellation as the order state and stored
 * flags require. Each step records its outcome on the stored data, so a step already done is
 * skipped on later cheque actions for the same order. For sales cheques it also sends the full
 * cheque, tagged with a point-of-sale name and the INN that GetInn finds for it in settings.
 * Exceptions are logged, not rethrown, and storage is saved either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.TormeTix
{
  public class ChequeTaskProcessor : Resto.Front.Api.Devices.IChequeTaskProcessor
  {
    public bool IsPrimary => true;
    public void AfterDoCheckAction(Front.Api.Data.Device.Tasks.ChequeTask chequeTask, Front.Api.Data.Device.Results.PostResult result, Front.Api.Data.Device.ICashRegisterInfo device, Front.Api.UI.IViewManager viewManager)
    {
      try {

        PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(chequeTask));
        PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(result));
        PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(device));

        // Null when the result is not a CashRegisterResult; the null-conditional reads below then
        // give "-" for fn and empty fields inside raw.
        var cResult = result as Front.Api.Data.Device.Results.CashRegisterResult;
        var order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);

        string error = null;

        PluginContext.Log.Info("CashChequePrinting " + order.Number + "/" + order.Status.ToString());

        LorneniaData data = TormeTix.Storage.GetData(chequeTask.OrderId);

        if (data != null)
        {
          // Payment is requested once per order: a non-null response stops later requests, while a
          // null response leaves the branch open to run again.
          if (data.bonus == 0 && data.payment_response == null)
          {
            var items = Helper.GetLines(order);
            // The sum leaves out alcohol lines, though every line is still sent in items.
            PaymentRequest req = new PaymentRequest() { sum = items.Where(x => !x.is_alcohol).Sum(x => x.sum), points = null, items = items, terminal_id = Properties.Settings.Default.terminal_id, tips_link = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "TipsLink") };
            PaymentResponse r = Lornenia.Payment(data.client.user_id, req, out error);
            data.bonus = 0;
            data.payment_response = r;
          }

          if (order.Status != Front.Api.Data.Orders.OrderStatus.Deleted && data.response == null)
          {
            string object_id = data.payment_response.order_id.ToString();
            // The decimal separator is forced to a dot for cultures that use a comma; s is the
            // total in hundredths, e.g. ResultSum 1234.5 gives "1234.50" in raw and s = 123450.
            var req = new ConfirmRequest()
            {
              fn = cResult?.FnSerialNumber ?? "-",
              raw = string.Format("t={0}&s={1}&fn={2}&i={3}&fp={4}&n=1", order.CloseTime?.ToString("yyyyMMddTHHmmss"), order.ResultSum.ToString("0.00").Replace(",", "."), cResult?.FnSerialNumber, cResult?.DocumentNumber, cResult?.DocumentSign),
              receipt_id = order.Number,
              receipt_uuid = order.Id.ToString(),
              s = (int)(100 * order.ResultSum),
              t = order.CloseTime?.ToString("yyyyMMddTHHmmss")
            };
            var r = Lornenia.Confirm(object_id, req, out error);
            data.response = r;
            // Processed only when Confirm returned a response; otherwise response stays null and
            // confirmation is tried again on a later call.
            data.processed = r != null;
          }

          if (order.Status == Front.Api.Data.Orders.OrderStatus.Deleted && !data.refunded)
          {
            // Refunded is set only when Cancel reports no error, so a failed cancel is retried on
            // a later cheque action.
            Lornenia.Cancel(order.Id.ToString(), Helper.GetLines(order), out error);
            data.refunded = error == null;
          }
        }

        // Refund and cancellation cheques are not sent.
        if (!chequeTask.IsRefund && !chequeTask.IsCancellation)
        {
          // A name stored in TormeTix.order_pos for this order takes precedence over the device
          // name.
          var pos = TormeTix.order_pos.ContainsKey(order.Id) ? TormeTix.order_pos[order.Id] : device.Name;

          var items = Helper.GetLinesFull(order);

          // order_id is null when the order has no stored data or no payment response; the single
          // payment entry carries the total in hundredths and the INN, or "-" if none matches.
          Lornenia.SendCheque(new
          {
            company_id = Properties.Settings.Default.company_id,
            place_id = Properties.Settings.Default.place_id,
            order_uuid = order.Id,
            order_id = data?.payment_response?.order_id,
            result_sum = items.Sum(x => x.result_sum),
            sum = items.Sum(x => x.price * x.quantity),
            discount = items.Sum(x => x.discount),
            items = items,
            payments = new List<object>() { new { payment_type = (int)(order.ResultSum * 100), payment_number = GetInn(pos) ?? "-", payment_text = pos } }
          }, out error);
        }

        // Saving here and again in finally means storage is written even when a step throws.
        TormeTix.Storage.Save();
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
      finally
      {
        TormeTix.Storage.Save();
      }
    }
    /// <summary>
    /// Each pos_inn entry is "name|inn"; the name part is trimmed and compared case-insensitively,
    /// and the first match wins. For "Bar 1 |7700" and name "bar 1" it returns "7700"; the part
    /// after the bar is not trimmed.
    /// </summary>
    private static string GetInn(string name)
    {
      PluginContext.Log.Info("Get inn for: " + name);
      if (string.IsNullOrEmpty(name))
      {
        return null;
      }
      foreach (string s in Properties.Settings.Default.pos_inn)
      {
        if (s.Split('|')[0].Trim().ToLower() == name.ToLower())
        {
          return s.Split('|')[1];
        }
      }
      return null;
    }
    /// <summary>
    /// The remaining hooks have empty bodies.
    /// </summary>
    public void AfterOpenSession(Front.Api.Data.Device.ICashRegisterInfo device, Front.Api.Data.Device.Results.PostResult result, Front.Api.UI.IViewManager viewManager)
    {
    }
    public void AfterPayIn(Front.Api.Data.Device.ICashRegisterInfo device, decimal sum, Front.Api.Data.Device.Results.PostResult result, Front.Api.UI.IViewManager viewManager)
    {
    }
    public void AfterPayOut(Front.Api.Data.Device.ICashRegisterInfo device, decimal sum, Front.Api.Data.Device.Results.PostResult result, Front.Api.UI.IViewManager viewManager)
    {
    }
    public void AfterXReport(Front.Api.Data.Device.ICashRegisterInfo device, Front.Api.Data.Device.Results.PostResult result, Front.Api.UI.IViewManager viewManager)
    {
    }
    public void AfterZReport(Front.Api.Data.Device.ICashRegisterInfo device, Front.Api.Data.Device.Results.PostResult result, Front.Api.Data.Security.IUser authUser, Front.Api.UI.IViewManager viewManager)
    {
    }
    public Resto.Front.Api.Data.Device.BeforeDoCheckActionResult BeforeDoCheckAction(Front.Api.Data.Device.Tasks.ChequeTask chequeTask, Front.Api.Data.Device.ICashRegisterInfo device, Front.Api.Data.Device.CashRegisterChequeExtensions chequeExtensions, Front.Api.UI.IViewManager viewManager)
    {
      return null;
    }
    public void BeforeOpenSession(Front.Api.Data.Device.ICashRegisterInfo device, Front.Api.Data.Security.IUser authUser, Front.Api.UI.IViewManager viewManager)
    {
    }
    public void BeforePayIn(Front.Api.Data.Device.ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, Front.Api.Data.Security.IUser cashier, Front.Api.UI.IViewManager viewManager)
    {
    }
    public void BeforePayOut(Front.Api.Data.Device.ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, Front.Api.Data.Security.IUser cashier, Front.Api.UI.IViewManager viewManager)
    {
    }
    public void BeforeXReport(Front.Api.Data.Device.ICashRegisterInfo device, Front.Api.Data.Security.IUser authUser, Front.Api.UI.IViewManager viewManager)
    {
    }
    public void BeforeZReport(Front.Api.Data.Device.ICashRegisterInfo device, decimal cashRest, Front.Api.Data.Security.IUser authUser, Front.Api.UI.IViewManager viewManager)
    {
    }
  }
}
