/*
 * Runs one closed order through ChequeTaskProcessor.AfterDoCheckAction twice against the in-memory
 * Lornenia service. The first run is a sale, which must register the order, accrue points, attach
 * the fiscal data and send the itemised cheque. The second runs after the order is marked Deleted
 * and is a refund, which must cancel that order and take the points back.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Host;
using Xunit;

namespace Resto.Front.Api.TormeTix.Tests
{
    public class ChequeTests : PluginTest
    {
        [Fact]
        public void ChequeAccruesPointsConfirmsSendsDetailsAndDeletionCancels()
        {
            var client = Service.AddClient("+79161112233");
            // Price 1000 with ResultSum 900 leaves a discount of 100, which the cheque reports as
            // 10000, in hundredths.
            var steak = new ProductItem("Стейк", 1000, category: "Горячее") { ResultSum = 900 };
            steak.Modifiers.Add(new ProductItem("Соус", 50));
            var pizza = new CompoundItem { PrimaryComponent = new ProductItem("Маргарита ½", 250), SecondaryComponent = new ProductItem("Пепперони ½", 300) };
            // The deleted salad must not reach the cheque, and the compound pizza must appear as
            // its two components.
            var order = NewOrder(steak, new ProductItem("Пиво", 300, category: "Алкоголь"), new ProductItem("Салат", 200) { Deleted = true }, pizza);
            order.ResultSum = 1800;
            order.Status = OrderStatus.Closed;
            order.CloseTime = new DateTime(2026, 12, 11, 13, 5, 0);
            // The client is stored against the order before the cheque is taken, through the same
            // check-in the cashier would use.
            TormeTix.Storage.AddData(new LorneniaData { orderId = order.Id, client = Checkin(order, "Авторизовать", new PhoneInputDialogResult("+79161112233")) });
            var fiscal = new CashRegisterResult { FnSerialNumber = "9280440300012345", DocumentNumber = 42, DocumentSign = "3522" };
            var processor = new ChequeTaskProcessor();

            processor.AfterDoCheckAction(new ChequeTask { OrderId = order.Id }, fiscal, new CashRegister { Name = "Бар" }, View);

            var sale = Service.Orders.Single();
            // The service accrues (sum / 100 − points) × 10 / 100, so 150 with nothing written off
            // needs sum / 100 between 1500 and 1509. The figures here fit the 1800 total less the
            // 300 beer of the excluded Алкоголь category, times 100.
            Assert.Equal((0, 150), (sale.WrittenOff, sale.Accrued));
            Assert.Equal(150, client.Points);
            // The raw string follows the Russian fiscal receipt QR layout: close time, total, FN
            // serial, document number, fiscal sign, and n=1 for a sale.
            Assert.Equal("t=20261211T130500&s=1800.00&fn=9280440300012345&i=42&fp=3522&n=1", (string)sale.Fiscal["raw"]);
            Assert.Equal(order.Id.ToString(), sale.ReceiptUuid);
            var cheque = Service.Cheques.Single();
            // The payment number is the one paired with the register name Бар in the pos_inn
            // setting.
            Assert.Equal("7701234567", (string)cheque["payments"][0]["payment_number"]);
            Assert.Equal(new[] { "Стейк", "Соус", "Пиво", "Маргарита ½", "Пепперони ½" }, cheque["items"].Select(i => (string)i["name"]));
            Assert.Equal(new[] { "Пиво" }, cheque["items"].Where(i => (bool)i["is_alcohol"]).Select(i => (string)i["name"]));
            Assert.Equal(10000, (int)cheque["items"][0]["discount"]);

            order.Status = OrderStatus.Deleted;
            // The service cancels by receipt_uuid, which the sale set to the order id, and
            // reverses the points as 150 + 0 − 150 = 0. No second cheque is sent.
            processor.AfterDoCheckAction(new ChequeTask { OrderId = order.Id, IsRefund = true }, fiscal, new CashRegister { Name = "Бар" }, View);

            Assert.True(sale.Cancelled);
            Assert.Equal(0, client.Points);
            Assert.Single(Service.Cheques);
        }
    }
}
