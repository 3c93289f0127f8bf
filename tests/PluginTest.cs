/*
 * Gives each test its own host, view and Lornenia service, and points the plugin at them. xUnit
 * makes a new instance of the class for each test. The constructor fills Settings.Default,
 * replaces TormeTix.Storage and registers both payment processors before the test runs. Dispose
 * stops the service and deletes the host's data folder afterwards. Settings.Default and
 * TormeTix.Storage are static and shared by every test, which is why test parallelization is
 * turned off.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LorneniaServer;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Resto.Front.Api.TormeTix.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.TormeTix.Tests
{
    /// <summary>
    /// The plugin as TormeTix's constructor sets it up, with the in-memory host in iikoFront's place
    /// and the replacement of the Lornenia service behind the `server` setting.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        /// <summary>
        /// Each test gets a unique folder under the temp path, which Dispose deletes.
        /// </summary>
        protected readonly FrontHost Host = new FrontHost(Path.Combine(Path.GetTempPath(), "tormetix-" + Guid.NewGuid()));
        protected readonly ViewManager View = new ViewManager();
        /// <summary>
        /// Field initializers run before the constructor body, so Service.Port is known when the
        /// settings are written.
        /// </summary>
        protected readonly LorneniaService Service = new LorneniaService(FreePort());

        protected PluginTest()
        {
            Settings.Default.server = $"http://127.0.0.1:{Service.Port}/";
            Settings.Default.api_token = Service.Token;
            Settings.Default.company_id = Service.CompanyId.ToString();
            Settings.Default.place_id = Service.PlaceIds[0].ToString();
            Settings.Default.terminal_id = "T1";
            // Only Администратор may open the settings. Each pos_inn entry pairs a cash register
            // name with the number sent as the cheque's payment_number, written as name|number.
            Settings.Default.roles = new StringCollection { "Администратор" };
            Settings.Default.exclude_categories = new StringCollection { "Алкоголь" };
            Settings.Default.pos_inn = new StringCollection { "Бар|7701234567" };

            TormeTix.Storage = new ListStorage<LorneniaData>("data.json");
            Host.RegisterPaymentSystem(new LorneniaPaymentProcessor(), false, default);
            Host.RegisterPaymentSystem(new LorneniaDiscountPaymentProcessor(), false, default);
        }

        protected static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is released again before it is
            // returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected Order NewOrder(params IOrderItem[] items)
        {
            // Only ProductItem lines count toward ResultSum, so a compound item adds nothing.
            // Tests that need another total set it afterwards.
            var order = new Order { Number = Host.Orders.Count + 1, ResultSum = items.OfType<ProductItem>().Sum(i => i.ResultSum) };
            order.Items.AddRange(items);
            Host.Orders.Add(order);
            return order;
        }

        protected ClientResponse Checkin(IOrder order, params object[] answers)
        {
            foreach (var answer in answers)
            {
                View.Answers.Enqueue(answer);
            }
            // A null input result leaves the client to be asked for through the queued answers.
            return TormeTix.CheckinOrRegister((order, Host, View), null);
        }

        public void Dispose()
        {
            Service.Dispose();
            // The recursive delete removes the folder together with everything the host stored in
            // it.
            Directory.Delete(Host.GetDataStorageDirectoryPath(), true);
        }
    }
}
