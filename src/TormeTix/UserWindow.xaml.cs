/*
 * Shows one loyalty client's points, phone, card barcode and name for an order, and reports which
 * closing button was pressed. Checkout stays null when the close button is used, becomes true on
 * checkout and false on earn. The caller reads Checkout after the window has closed. Linking a
 * bank card runs through HandleInput, which minimizes the window while the dialog is open and
 * refreshes the shown data afterwards.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;


namespace Resto.Front.Api.TormeTix
{
    /// <summary>
    /// Interaction logic for UserWindow.xaml
    /// </summary>
    public partial class UserWindow : Window
    {
        private IViewManager vm;
        private IOperationService os;
        private IOrder _order;

        public ClientResponse data { get;}

        public bool? Checkout { get; set; } = null;

        public bool Withdraw { get; set; } = false;

        public UserWindow(IOrder order, ClientResponse client_response, IViewManager vm, IOperationService os, bool cancel = true)
        {
            InitializeComponent();
            data = client_response;
            _order= order;
            this.vm = vm;
            this.os = os;

            earnButton.Visibility = System.Windows.Visibility.Visible;

            Init();
        }

        public void Init()
        {
            PluginContext.Log.Info("UserData: " + JsonConvert.SerializeObject(data));
            UpdateDataContext();
        }

        void UpdateDataContext()
        {
            // An anonymous object is read-only and raises no change events, so refreshing the view
            // means building a new object and assigning it to DataContext. The name joins the
            // first and last name with a space.
            var datacont = new
            {
                points = data.loyality_card.points,
                phone   = data.user.phone,
                barcode = data.loyality_card.barcode,
                name     = data.user.first_name + " " + data.user.last_name
            };
            PluginContext.Log.Info(JsonConvert.SerializeObject(datacont));
            DataContext = datacont;
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Runs a dialog-driven action with the window minimized. Any exception is logged rather
        /// than thrown, and the window is always restored and its bound data rebuilt, even after a
        /// failure.
        /// </summary>
        public void HandleInput(Action action)
        {
            // hide main window to hide risk of user to use single-tap mode on main window
            this.WindowState = System.Windows.WindowState.Minimized;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            finally
            {
                this.WindowState = System.Windows.WindowState.Normal;
                UpdateDataContext();
            }
        }

        private void CheckoutButtonClick(object sender, RoutedEventArgs e)
        {
            Checkout = true;
            Close();
        }

        private void Earn_Button_Click(object sender, RoutedEventArgs e)
        {          
            Checkout = false;
            Close();
        }

        private void ReadBankCardClick(object sender, RoutedEventArgs e)
        {
            HandleInput(() =>
            {
                // scan bank card
                var result = vm.ShowInputDialog(
                    "Сканирование банковской карты",
                    InputDialogTypes.BankCard
                );
                // Cancelling the scan ends the action without calling the service.
                if (result == null)
                    return;
                // get value
                var pan = (result as CardInputDialogResult)?.Track2;


                // link card to client
                Lornenia.ClientPan(data.user_id, pan, out var error);
                // The service reports failure through error. An empty error means the Track2 was
                // linked to data.user_id.
                if(!string.IsNullOrEmpty(error))
                {
                    vm.ShowErrorPopup(error, null);
                }
                else
                {
                    vm.ShowOkPopup("Lornenia", "Карта успешно привязана", null);
                }
            });
        }

        private void GiftButtonClick(object sender, RoutedEventArgs e)
        {
        }
    }
  
}
