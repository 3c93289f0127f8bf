// Stands in for the Lornenia loyalty service, which can't be reached here: a small working replacement
// on 127.0.0.1 that keeps its company, clients, cards, points and orders in memory and answers the plugin's requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorneniaServer
{
    public class ServiceClient
    {
        public int Id { get; set; }
        public string Phone { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Birthday { get; set; }
        public int? Gender { get; set; }
        public string Barcode { get; set; }
        public string Pan { get; set; }
        public int Points { get; set; }
    }

    public class ServiceOrder
    {
        public int Id { get; set; }
        public ServiceClient Client { get; set; }
        public int WrittenOff { get; set; }
        public int Accrued { get; set; }
        public string ReceiptUuid { get; set; }
        public JObject Fiscal { get; set; }
        public bool Cancelled { get; set; }
    }

    public class LorneniaService : IDisposable
    {
        private class Refusal : Exception
        {
            public Refusal(HttpStatusCode status, string message) : base(message) => Status = status;
            public HttpStatusCode Status { get; }
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Random random = new Random();
        private readonly Dictionary<int, JObject> registrations = new Dictionary<int, JObject>();
        private readonly Dictionary<int, (ServiceClient client, string code)> paymentCodes = new Dictionary<int, (ServiceClient, string)>();
        private int lastCodeId;

        public int Port { get; }
        public string Token { get; } = "secret-token";
        public int CompanyId { get; } = 7;
        public List<int> PlaceIds { get; } = new List<int> { 70 };
        public int DiscountPercent { get; } = 5;
        public int AccrualPercent { get; } = 10;
        public bool NeedsCode { get; set; }
        public List<ServiceClient> Clients { get; } = new List<ServiceClient>();
        public List<ServiceOrder> Orders { get; } = new List<ServiceOrder>();
        public List<JObject> Cheques { get; } = new List<JObject>();
        /// <summary>The last code sent to a client by SMS.</summary>
        public string LastSms { get; private set; }

        public LorneniaService(int port)
        {
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public ServiceClient AddClient(string phone, int points = 0)
        {
            var client = new ServiceClient { Id = Clients.Count + 1, Phone = phone, Points = points };
            client.Barcode = $"2900{client.Id:D9}";
            Clients.Add(client);
            return client;
        }

        public void Dispose() => listener.Close();

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var status = HttpStatusCode.OK;
                JToken answer;
                try
                {
                    if (context.Request.Headers["Authorization"] != "Bearer " + Token)
                    {
                        throw new Refusal(HttpStatusCode.Unauthorized, "Неверный токен авторизации");
                    }
                    var body = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    answer = Answer(context.Request.Url.AbsolutePath.TrimEnd('/'), body);
                }
                catch (Refusal refusal)
                {
                    status = refusal.Status;
                    answer = new JObject { ["origin_message"] = refusal.Message };
                }
                var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JToken Answer(string path, JObject body)
        {
            Match m;
            if (path == "/cashier/current")
            {
                return new JObject
                {
                    ["company"] = new JObject { ["id"] = CompanyId, ["places"] = new JArray(PlaceIds.Select(id => new JObject { ["id"] = id })) },
                    ["lornenia_status"] = "active",
                    ["lornenia_pay_available"] = true
                };
            }
            if (path == "/cashier/check-place-settings")
            {
                if ((string)body["company_id"] != CompanyId.ToString() || !PlaceIds.Any(id => id.ToString() == (string)body["place_id"]))
                {
                    throw new Refusal(HttpStatusCode.BadRequest, "Место обслуживания не найдено в компании");
                }
                return body;
            }
            if (path == "/clients/identity")
            {
                return Card(Clients.FirstOrDefault(c => Digits(c.Phone) == Digits((string)body["phone"]) && body["phone"] != null
                    || c.Barcode == (string)body["barcode"] && body["barcode"] != null
                    || c.Pan == (string)body["pan_hash"] && body["pan_hash"] != null)
                    ?? throw new Refusal(HttpStatusCode.NotFound, "Клиент не найден"));
            }
            if (path == "/clients/registration/send-confirm-code")
            {
                if (Clients.Any(c => Digits(c.Phone) == Digits((string)body["phone"])))
                {
                    throw new Refusal(HttpStatusCode.BadRequest, "Клиент уже зарегистрирован");
                }
                registrations[++lastCodeId] = body;
                body["code"] = LastSms = random.Next(1000, 10000).ToString();
                return new JObject { ["code_id"] = lastCodeId, ["code"] = body["code"] };
            }
            if (path == "/clients/registration")
            {
                if (!registrations.TryGetValue((int)body["code_id"], out var request) || (string)request["code"] != (string)body["code"])
                {
                    throw new Refusal(HttpStatusCode.BadRequest, "Неверный код подтверждения");
                }
                registrations.Remove((int)body["code_id"]);
                var client = AddClient((string)request["phone"]);
                client.FirstName = (string)request["first_name"];
                client.LastName = (string)request["last_name"];
                client.Birthday = (string)request["birthday"];
                client.Gender = (int?)request["gender"];
                client.Pan = (string)request["pan_hash"];
                return Card(client);
            }
            if ((m = Regex.Match(path, @"^/clients/(\d+)/pan$")).Success)
            {
                var client = FindClient(m.Groups[1].Value);
                client.Pan = (string)body["pan"];
                return Card(client);
            }
            if ((m = Regex.Match(path, @"^/clients/(\d+)/send-confirm-code$")).Success)
            {
                paymentCodes[++lastCodeId] = (FindClient(m.Groups[1].Value), LastSms = random.Next(1000, 10000).ToString());
                return new JObject { ["code_id"] = lastCodeId };
            }
            if ((m = Regex.Match(path, @"^/companies/(\d+)/clients/preorder$")).Success && m.Groups[1].Value == CompanyId.ToString())
            {
                var client = FindClient((string)body["client_id"]);
                int sum = (int)body["sum"];
                int maxPoints = Math.Min(client.Points, sum / 100);
                return new JObject
                {
                    ["client_id"] = client.Id,
                    ["client"] = User(client),
                    ["max_points"] = maxPoints,
                    ["all_points"] = client.Points,
                    ["max_discount"] = sum * DiscountPercent / 100,
                    ["accrual_points"] = sum / 100 * AccrualPercent / 100,
                    ["accrual_available"] = true,
                    ["write_off_available"] = maxPoints > 0,
                    ["needs_code"] = NeedsCode
                };
            }
            if ((m = Regex.Match(path, @"^/companies/(\d+)/clients/(\d+)/order$")).Success && m.Groups[1].Value == CompanyId.ToString())
            {
                var client = FindClient(m.Groups[2].Value);
                int points = (int?)body["points"] ?? 0;
                if (points > 0 && NeedsCode && !(paymentCodes.TryGetValue((int?)body["code_id"] ?? 0, out var sent) && sent.client == client && sent.code == (string)body["code"]))
                {
                    throw new Refusal(HttpStatusCode.BadRequest, "Неверный код подтверждения");
                }
                if (points > client.Points)
                {
                    throw new Refusal(HttpStatusCode.BadRequest, "Недостаточно баллов");
                }
                var order = new ServiceOrder
                {
                    Id = Orders.Count + 1,
                    Client = client,
                    WrittenOff = points,
                    Accrued = Math.Max(0, (int)body["sum"] / 100 - points) * AccrualPercent / 100
                };
                client.Points += order.Accrued - order.WrittenOff;
                Orders.Add(order);
                return new JObject { ["order_id"] = order.Id, ["loyality_card"] = Card(client)["loyality_card"] };
            }
            if ((m = Regex.Match(path, @"^/orders/(\d+)/completed$")).Success)
            {
                var order = Orders.FirstOrDefault(o => o.Id.ToString() == m.Groups[1].Value) ?? throw new Refusal(HttpStatusCode.NotFound, "Заказ не найден");
                order.Fiscal = body;
                order.ReceiptUuid = (string)body["receipt_uuid"];
                return Describe(order);
            }
            if ((m = Regex.Match(path, @"^/orders/cancelled/(.+)$")).Success)
            {
                var order = Orders.FirstOrDefault(o => o.ReceiptUuid == m.Groups[1].Value && !o.Cancelled) ?? throw new Refusal(HttpStatusCode.NotFound, "Заказ не найден");
                order.Client.Points += order.WrittenOff - order.Accrued;
                order.Cancelled = true;
                return Describe(order);
            }
            if (path == "/order-details")
            {
                Cheques.Add(body);
                return new JObject { ["cheque_id"] = Cheques.Count };
            }
            throw new Refusal(HttpStatusCode.NotFound, "Метод не найден: " + path);
        }

        private ServiceClient FindClient(string id) =>
            Clients.FirstOrDefault(c => c.Id.ToString() == id) ?? throw new Refusal(HttpStatusCode.NotFound, "Клиент не найден");

        private static string Digits(string phone) => phone == null ? null : new string(phone.Where(char.IsDigit).ToArray());

        private static JObject User(ServiceClient client) =>
            new JObject { ["id"] = client.Id, ["phone"] = client.Phone, ["first_name"] = client.FirstName, ["last_name"] = client.LastName };

        private static JObject Card(ServiceClient client) => new JObject
        {
            ["user_id"] = client.Id,
            ["loyality_card"] = new JObject { ["id"] = client.Id, ["user_id"] = client.Id, ["points"] = client.Points, ["barcode"] = client.Barcode },
            ["user"] = User(client)
        };

        private static JObject Describe(ServiceOrder order) => new JObject
        {
            ["id"] = order.Id,
            ["client_id"] = order.Client.Id,
            ["points"] = order.WrittenOff,
            ["accrual_points"] = order.Accrued,
            ["receipt_uuid"] = order.ReceiptUuid,
            ["cancelled"] = order.Cancelled
        };
    }
}
