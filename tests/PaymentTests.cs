/*
 * Covers the two points payment processors end to end. CollectData asks for the client and the
 * number of points. After OnPaymentAdded the order must carry a points payment and a discount
 * payment. Pay writes the points off once the SMS code is given, and ReturnPayment after the
 * cheque gives them back. Answers are queued in the order the dialogs are shown, and refusals
 * arrive as PaymentActionFailedException messages.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;
using Resto.Front.Api.TormeTix.Properties;
using Xunit;

namespace Resto.Front.Api.TormeTix.Tests
{
    public class PaymentTests : PluginTest
    {
        private readonly LorneniaPaymentProcessor points = new LorneniaPaymentProcessor();

        [Fact]
        public void DiscountCannotBeAddedByHand()
        {
            var order = NewOrder(new ProductItem("Борщ", 300));
            var discount = TormeTix.DiscountPaymentType;
            // A cashier's CollectData on the discount payment type is refused outright.
            var refusal = Assert.Throws<PaymentActionFailedException>(() =>
                new LorneniaDiscountPaymentProcessor().CollectData(order.Id, discount.Id, Host.CurrentUser, null, View, null));
            Assert.Equal("Нельзя добавлять вручную", refusal.Message);
        }

        [Fact]
        public void PaysWithPointsWithCodeAndGivesThemBackAfterCheque()
        {
            Service.NeedsCode = true;
            var client = Service.AddClient("+79161112233", 300);
            var order = NewOrder(new ProductItem("Стейк", 1000));
            var type = TormeTix.PaymentType;

            View.Answers.Enqueue("Авторизовать");
            View.Answers.Enqueue(new PhoneInputDialogResult("+79161112233"));
            // The cashier asks for 500 points but the client has 300, so 300 are stored. The
            // service's max_points is the smaller of the balance and sum / 100.
            View.Answers.Enqueue(new NumberInputDialogResult(500));
            points.CollectData(order.Id, type.Id, Host.CurrentUser, null, View, null);
            // This reads the value through a separate ListStorage on data.json rather than through
            // TormeTix.Storage.
            Assert.Equal(300, new ListStorage<LorneniaData>("data.json").GetData(order.Id).bonus);

            var item = new PaymentItem { Type = type };
            order.Payments.Add(item);
            points.OnPaymentAdded(order, item, Host.CurrentUser, Host, null, View, null);
            // The 35 is the service's 5 % discount on the 700 left after 300 points.
            Assert.Equal(new[] { ("Lornenia", 300m), ("LorneniaDiscount", 35m) }, order.Payments.Select(p => (p.Type.Name, p.Sum)));

            // Service.NeedsCode is set, so writing off points needs the SMS code. The code is
            // passed as a Func because LastSms exists only once the code is sent.
            View.Answers.Enqueue((Func<object>)(() => new StringInputDialogResult(Service.LastSms)));
            points.Pay(item.Sum, order, item, Guid.NewGuid(), null, Host.CurrentUser, Host, null, View, null);
            // The balance becomes 300 − 300 written off + (1000 − 300) × 10 / 100 accrued = 70.
            Assert.Equal(70, client.Points);

            order.Status = Data.Orders.OrderStatus.Closed;
            // The cheque must come first, because the service finds the order to cancel by the
            // receipt_uuid that the completed call stores.
            new ChequeTaskProcessor().AfterDoCheckAction(new ChequeTask { OrderId = order.Id }, new CashRegisterResult(), new CashRegister { Name = "Бар" }, View);
            points.ReturnPayment(item.Sum, order.Id, type.Id, Guid.NewGuid(), null, Host.CurrentUser, null, View, null);
            // Cancelling reverses both steps: 70 + 300 written off − 70 accrued = 300.
            Assert.Equal(300, client.Points);
            Assert.True(TormeTix.Storage.GetData(order.Id).refunded);
        }

        [Fact]
        public void PointsNeedClientAndAnswer()
        {
            Service.AddClient("+79161112233", 300);
            var order = NewOrder(new ProductItem("Стейк", 1000));
            var type = TormeTix.PaymentType;

            // Closing the client prompt leaves the order with no client, so the points payment is
            // refused.
            View.Answers.Enqueue("Закрыть");
            Assert.Equal("Клиент не привязан", Assert.Throws<PaymentActionFailedException>(() =>
                points.CollectData(order.Id, type.Id, Host.CurrentUser, null, View, null)).Message);

            View.Answers.Enqueue("Авторизовать");
            View.Answers.Enqueue(new PhoneInputDialogResult("+79161112233"));
            // A null answer to the points dialog cancels the payment.
            View.Answers.Enqueue(null);
            Assert.Equal("Операция отменена", Assert.Throws<PaymentActionFailedException>(() =>
                points.CollectData(order.Id, type.Id, Host.CurrentUser, null, View, null)).Message);

            var attached = NewOrder(new ProductItem("Стейк", 1000));
            // With a client already stored for this order, only the number of points is queued.
            TormeTix.Storage.AddData(new LorneniaData { orderId = attached.Id, client = Checkin(attached, "Авторизовать", new PhoneInputDialogResult("+79161112233")) });
            View.Answers.Enqueue(new NumberInputDialogResult(100));
            points.CollectData(attached.Id, type.Id, Host.CurrentUser, null, View, null);
            Assert.Equal(100, TormeTix.Storage.GetData(attached.Id).bonus);
        }

        [Fact]
        public void ServiceDownIsReportedToCashier()
        {
            // FreePort releases the port it finds, so nothing listens there and the request fails.
            Settings.Default.server = $"http://127.0.0.1:{FreePort()}/";
            Assert.Null(Checkin(NewOrder(), "Авторизовать", new PhoneInputDialogResult("+79161112233")));
            // The failure reaches the host's error messages with this prefix, and check-in returns
            // null.
            Assert.StartsWith("Ошибка сервера: ", Host.ErrorMessages.Single());
        }
    }
}
