/*
 * Checks how TormeTix.CheckinOrRegister finds, registers and configures loyalty clients. Each test
 * queues the cashier's answers in the ViewManager and then reads what the in-memory Lornenia
 * service holds. Answers are queued, so their order must match the order in which the plugin shows
 * its dialogs. Failures are checked through the messages in View.Shown and through a null result.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Host;
using Resto.Front.Api.TormeTix.Properties;
using Xunit;

namespace Resto.Front.Api.TormeTix.Tests
{
    public class ClientTests : PluginTest
    {
        [Fact]
        public void AuthorisesByPhoneOrSwipedCard()
        {
            // The service matches a swiped card by its barcode or by comparing pan_hash with Pan,
            // so both are set to the strings swiped below.
            var client = Service.AddClient("+79161112233", 40);
            client.Barcode = "1234567812345678";
            client.Pan = "4276380012345678=2512";
            var order = NewOrder(new ProductItem("Борщ", 300));

            Assert.Equal(client.Id, Checkin(order, "Авторизовать", new PhoneInputDialogResult("+79161112233")).user_id);

            View.Answers.Enqueue("Авторизовать");
            // The card result is passed in directly, so only the choice of action is queued. The
            // 40 is the points balance given to AddClient.
            Assert.Equal(40, TormeTix.CheckinOrRegister((order, Host, View), new CardInputDialogResult("1234567812345678")).loyality_card.points);
            View.Answers.Enqueue("Авторизовать");
            Assert.Equal(client.Id, TormeTix.CheckinOrRegister((order, Host, View), new CardInputDialogResult("4276380012345678=2512")).user_id);
            // The swiped track must not appear in the host log.
            Assert.DoesNotContain(Host.LogLines, line => line.Contains("4276380012345678=2512"));

            // An unknown phone gets a 404 from the service. The cashier sees its message, and
            // nothing is stored for the order.
            Assert.Null(Checkin(order, "Авторизовать", new PhoneInputDialogResult("+70000000000")));
            Assert.Contains("Клиент не найден", View.Shown);
            Assert.Null(TormeTix.Storage.GetData(order.Id));
        }

        [Fact]
        public void RegistersClientAfterRussianNameAndSmsCode()
        {
            var order = NewOrder(new ProductItem("Борщ", 300));

            // Answers in dialog order: the action, the phone, true for a yes/no prompt, the card,
            // a Latin first name that must be refused, the Russian one, the last name, the
            // birthday, the gender, a wrong SMS code, then the right one. The right code is a Func
            // because Service.LastSms is set only once the service sends the code.
            var registered = Checkin(order, "Регистрация", new PhoneInputDialogResult("+79035550011"),
                true, new CardInputDialogResult("5536913700001111=2701"),
                "Ivan", "Иван", "Петров", new DateTime(1990, 5, 17), "Мужской",
                new StringInputDialogResult("0"), (Func<object>)(() => new StringInputDialogResult(Service.LastSms)));

            Assert.Contains("Текст должен включать только русские символы", View.Shown);
            Assert.Contains("Код подтврждения неверный", View.Shown);
            var client = Service.Clients.Single();
            Assert.Equal(client.Id, registered.user_id);
            // Мужской is stored as gender 2, the birthday as yyyy-MM-dd, and Pan holds the swiped
            // track.
            Assert.Equal(("Иван", "Петров", "1990-05-17", 2, "5536913700001111=2701"), (client.FirstName, client.LastName, client.Birthday, client.Gender, client.Pan));
            Assert.Equal(client.Barcode, registered.loyality_card.barcode);

            // A second registration with the same phone is refused by send-confirm-code, which
            // compares only the phone digits.
            Assert.Null(Checkin(order, "Регистрация", new PhoneInputDialogResult("+79035550011")));
            Assert.Contains("Клиент уже зарегистрирован", View.Shown);
            Assert.Single(Service.Clients);
        }

        [Fact]
        public void SettingsAreOfferedToRolesSavedAndChecked()
        {
            var order = NewOrder(new ProductItem("Борщ", 300));
            // Without one of the roles from the roles setting, the settings option is not offered
            // and check-in returns null.
            Assert.Null(Checkin(order, "Настройка"));
            Assert.DoesNotContain("Настройка", View.Shown);

            Host.CurrentUser.Roles.Add("Администратор");
            // Blanking and saving place_id first lets the Reload below prove that the new values
            // were written.
            Settings.Default.place_id = "";
            Settings.Default.Save();
            Checkin(order, "Настройка", true, Service.Token, Service.CompanyId.ToString(), "70", "Касса 2");
            Assert.Contains("Настройка завершена", View.Shown);
            Settings.Default.Reload();
            Assert.Equal((Service.Token, "7", "70", "Касса 2"), (Settings.Default.api_token, Settings.Default.company_id, Settings.Default.place_id, Settings.Default.terminal_id));

            // Place 99 is not among the service's PlaceIds, so check-place-settings refuses it and
            // the cashier is shown its message.
            Checkin(order, "Настройка", true, Service.Token, Service.CompanyId.ToString(), "99", "Касса 2");
            Assert.Contains("Место обслуживания не найдено в компании", View.Shown);
        }
    }
}
