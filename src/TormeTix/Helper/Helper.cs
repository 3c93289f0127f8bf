/*
 * Static helpers that link the open order in the front terminal to the Lornenia loyalty service.
 * SetType adds, changes or removes a payment of one type on an order within a single edit session.
 * FindClient turns phone, barcode, typed number or card input into a ClientRequest and asks
 * Lornenia for the client. Precheque builds a PreorderRequest from that client and the order's
 * lines, caps the bonus, and sends the request. GetLines and GetLinesFull flatten the order's live
 * products, compound components and modifiers into lines. Money in those lines is in hundredths,
 * and each line has an is_alcohol flag taken from the exclude_categories setting.
 */
using Newtonsoft.Json;
using Resto.Front.Api.TormeTix.Properties;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Resto.Front.Api.TormeTix
{
    public static class Helper
    {

        /// <summary>
        /// Brings the order's payment of this type in line with sum. An existing payment is deleted
        /// when sum is zero and resized otherwise. A missing payment is added and then sized when
        /// sum is nonzero. A missing payment with a zero sum leaves the order untouched. min and
        /// max are passed with the sum to ChangePaymentItemSum.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            // Every failure is only logged here, including a missing order or a rejected submit,
            // so callers get no signal that the payment was not changed.
            try
            {
                var currency = PluginContext.Operations.GetHostRestaurant().Currency;
                // Amounts are rounded to whole units before use. Math.Round on decimal rounds
                // halves to even, so 10.5 becomes 10 and 11.5 becomes 12.
                sum =  Math.Round(sum, 0);
                min = Math.Round(min, 0);
                max = Math.Round(max, 0);

                PluginContext.Log.Info("Set type " + type?.Name + " " + sum.ToString());
                // Получите ваш заказ
                var order = PluginContext.Operations.GetOrderById(orderId);
                // Создайте сессию для изменения заказа
                var session = operations.CreateEditSession();

                // Проверьте, существует ли уже платеж с данным типом
                var existingPayment = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);

                // Matching is by payment type Id. If the order holds several payments of the type,
                // only the first one found is deleted or resized.
                if (existingPayment != null)
                {
                    if (sum == 0)
                    {
                        PluginContext.Log.Info(string.Format("Delete type {0}", existingPayment.Type.Name));
                        // Если сумма установлена в 0, необходимо удалить этот платеж
                        session.DeletePaymentItem(existingPayment, order);
                    }
                    else
                    {

                        PluginContext.Log.Info(string.Format("Change type {0}", existingPayment.Type.Name));
                        // Измените сумму и другие параметры существующего платежа
                        session.ChangePaymentItemSum(sum, min, max, existingPayment, order);
                    }
                    // One submit covers whichever of delete or change was queued in the session,
                    // authenticated through AuthenticateByPin on the passed operations service.
                    operations.SubmitChanges(session, operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                }
                else if (sum != 0)
                {
                    PluginContext.Log.Info(string.Format("add type {0}", type.Name));
                    // The new payment is added with the sum, then ChangePaymentItemSum is called
                    // on the returned item so that min and max apply as they do for an existing
                    // payment. Both steps go into the same session and are sent with one submit.
                    var payment = session.AddPaymentItem(sum, null, type, order);
                    session.ChangePaymentItemSum(sum, min, max, payment, order);
                    operations.SubmitChanges(session, operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }



        }

        /// <summary>
        /// Uses dialogResult when one is passed, otherwise shows the extended input dialog. Returns
        /// null when the dialog yields nothing or the lookup reports an error, and otherwise
        /// returns the Lornenia response.
        /// </summary>
        public static ClientResponse FindClient(IViewManager vm, IInputDialogResult dialogResult = null)
        {
            var result = dialogResult ?? vm.ShowExtendedInputDialog(
                "Введите номер телефона/Введите или отсканируйте карту",
                "",
                new ExtendedInputDialogSettings
                {
                    EnablePhone = true,
                    TabTitlePhone = "Телефон",
                    EnableCardSlider = true,
                    EnableBarcode = true,
                    TabTitleBarcode = "Штриход",
                    NumericInputMode = NumericInputMode.NumericCode,
                    TabTitleNumericString = "Номер карты",
                }
            );

            // A null result means nothing was entered, so no request is sent.
            if (result == null)
            {

                PluginContext.Log.Info("Dialog result is null");
                return null;
            }
            PluginContext.Log.Info("Result is: " + result.GetType().Name);

            var clientRequest = new ClientRequest();

            // Each input kind fills one request field: a phone goes to phone, a barcode or a typed
            // numeric string goes to barcode, and a swiped card's Track2 goes to pan_hash.
            if (result is PhoneInputDialogResult)
            {
                // Every "+39" in the entered number is replaced with "+7" before sending.
                clientRequest.phone = (result as PhoneInputDialogResult).PhoneNumber.Replace("+39", "+7");
            }
            if (result is BarcodeInputDialogResult)
            {
                clientRequest.barcode = (result as BarcodeInputDialogResult).Barcode;
            }

            if (result is StringInputDialogResult)
            {
                clientRequest.barcode = (result as StringInputDialogResult).Result;
            }

            if (result is CardInputDialogResult)
            {
                clientRequest.pan_hash = (result as CardInputDialogResult).Track2;
            }
            // A Track2 of exactly 16 digits is moved from pan_hash to barcode, so it is looked up
            // as a card number. The length check together with the 16-digit pattern requires the
            // whole string to be digits. Sixteen digits pass, while fifteen digits plus a letter
            // fail.
            if (clientRequest.pan_hash != null && clientRequest.pan_hash.Length == 16 && new Regex("[0-9]{16}").Match(clientRequest.pan_hash).Success)
            {
                clientRequest.barcode = clientRequest.pan_hash;
                clientRequest.pan_hash = null;
            }


            // The lookup reports failure through error, and an empty error is taken as success.
            var response = Lornenia.ClientsIdentity(clientRequest, out string error);

            // When error has text it is shown in a popup and the caller gets null instead of the
            // response.
            if (!string.IsNullOrEmpty(error))
            {
                vm.ShowErrorPopup(error ?? "Клиент не найден", null);
                return null;
            }

            return response;
        }

        /// <summary>
        /// Builds a pre-check request for the client in data and the current lines of order. As a
        /// side effect it caps data.bonus. The service's error text comes back through error.
        /// </summary>
        internal static PreorderResponse Precheque(LorneniaData data, IOrder order, out string error)
        {
            var preorder = new PreorderRequest();

            preorder.client_id = data.client.user_id;
            preorder.barcode = data.client.loyality_card.barcode;
            preorder.pan_hash = null;
            preorder.place_id = Settings.Default.place_id;

            // Forces exactly one leading plus, so "123", "+123" and "++123" all become "+123".
            preorder.phone = "+" + data.client.user.phone.TrimStart('+');
            preorder.items = GetLines(order);



            // Line sums are in hundredths, so the total divided by 100 is whole units, truncated,
            // and the bonus can't exceed it. The cap counts every line, alcohol included. Example:
            // a bonus of 500 with lines summing 12345 gives Math.Min(500, 123) = 123.
            data.bonus = Math.Min((int)data.bonus, preorder.items.Sum(x => x.sum) / 100);

            // The sum sent is the non-alcohol lines' total in hundredths, less the capped bonus
            // converted back to hundredths. Example: non-alcohol lines of 10000 with a bonus of 30
            // give 10000 - 3000 = 7000.
            preorder.sum = preorder.items.Where(x => !x.is_alcohol).Sum(x => x.sum) - (int)(data.bonus * 100);


            return Lornenia.Precheque(preorder, out error);
        }

        /// <summary>
        /// Flattens the order into loyalty lines and skips deleted items. A product item is
        /// followed by its assigned modifiers. A compound item gives its primary component and that
        /// component's modifiers, then the secondary component and its modifiers, then the common
        /// modifiers. Items that are neither kind add nothing. Money is multiplied by 100 and cast
        /// to int, which truncates, so 12.345 becomes 1234.
        /// </summary>
        public static List<Item> GetLines(IOrder order)
        {
            List<Item> items = new List<Item>();
            foreach (var item in order.Items.Where(a => !a.Deleted))
            {
                if(item is IOrderProductItem)
                {
                    var productItem = item as IOrderProductItem;

                    // A line counts as alcohol when its product's category name is listed in the
                    // exclude_categories setting. A product with no category is looked up as "-".
                    items.Add(new Item
                    {
                        name = productItem.Product.Name,
                        quantity = productItem.Amount,                        
                        price = (int)(productItem.Price * 100),
                        sum = (int)(productItem.ResultSum * 100),
                        is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(productItem.Product.Category?.Name ?? "-")
                    });

                    foreach (var modifier in productItem.AssignedModifiers)
                    {
                        items.Add(new Item
                        {
                            name = modifier.Product.Name,
                            quantity = modifier.Amount,
                            price = (int)(modifier.Price * 100),
                            sum = (int)(modifier.ResultSum * 100),
                            is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(modifier.Product.Category?.Name ?? "-")

                        });
                    }
                }
                // Component lines report the compound's amount, while modifier lines keep their
                // own amounts.
                if (item is IOrderCompoundItem)
                {
                    var compound = item as IOrderCompoundItem;
                    if (compound.PrimaryComponent != null)
                    {
                        var component = compound.PrimaryComponent;

                        // The component price is derived from its result sum divided by the
                        // compound amount, so discounts are already inside it. Example: ResultSum
                        // 3.00 over Amount 2 gives price 150 and sum 300.
                        items.Add(new Item
                        {
                            name = component.Product.Name,
                            quantity = compound.Amount,
                            price = (int)(component.ResultSum / compound.Amount * 100),
                            sum = (int)(component.ResultSum * 100),
                            is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(compound.PrimaryComponent?.Product.Category?.Name ?? "-")

                        });

                        foreach (var modifier in component.Modifiers)
                        {
                            items.Add(new Item
                            {
                                name = modifier.Product.Name,
                                quantity = modifier.Amount,
                                price = (int)(modifier.Price * 100),
                                sum = (int)(modifier.ResultSum * 100),
                                is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(modifier?.Product.Category?.Name ?? "-")

                            });
                        }
                    }
                    if (compound.SecondaryComponent != null)
                    {
                        var component = compound.SecondaryComponent;
                        items.Add(new Item
                        {
                            name = component.Product.Name,
                            quantity = compound.Amount,
                            price = (int)(component.ResultSum / compound.Amount * 100),
                            sum = (int)(component.ResultSum * 100),
                            is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(compound.SecondaryComponent?.Product.Category?.Name ?? "-")

                        });

                        foreach (var modifier in component.Modifiers)
                        {
                            items.Add(new Item
                            {
                                name = modifier.Product.Name,
                                quantity = modifier.Amount,
                                price = (int)(modifier.Price * 100),
                                sum = (int)(modifier.ResultSum * 100),
                                is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(modifier?.Product.Category?.Name ?? "-")

                            });
                        }
                    }
                    // Common modifiers belong to the whole compound and are listed after both
                    // components.
                    foreach (var modifier in compound.CommonModifiers)
                    {
                        items.Add(new Item
                        {
                            name = modifier.Product.Name,
                            quantity = modifier.Amount,
                            price = (int)(modifier.Price * 100),
                            sum = (int)(modifier.ResultSum * 100),
                            is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(modifier?.Product.Category?.Name ?? "-")

                        });
                    }
                }
            }

            return items;
        }
        /// <summary>
        /// Walks the order in the same sequence as GetLines and skips the same items. Each line
        /// also carries the item Id, the product number, the tax percent (0 when absent), the
        /// description ("-" when absent), the result sum and the product's base price. Unlike
        /// GetLines, compound components use their own Price rather than a price derived from
        /// ResultSum.
        /// </summary>
        internal static List<ItemFull> GetLinesFull(IOrder order)
        {
            List<ItemFull> items = new List<ItemFull>();
            foreach (var item in order.Items.Where(a => !a.Deleted))
            {
            
                if (item is IOrderProductItem)
                {
                    var productItem = item as IOrderProductItem;

                    // discount is what was taken off the listed price, in hundredths. Example:
                    // Amount 2, Price 150 and ResultSum 270 give (300 - 270) * 100 = 3000. A
                    // surcharge makes the discount negative.
                    items.Add(new ItemFull
                    {
                        id = productItem.Id,
                        number = productItem.Product.Number,
                        name = productItem.Product.Name, 
                        vat = productItem.TaxPercent??0,
                        result_sum = (int)(productItem.ResultSum * 100),
                        description = productItem.Product.Description??"-",
                        quantity = productItem.Amount,
                        price = (int)(productItem.Price * 100),
                        base_price = (int)(productItem.Product.Price * 100),
                        discount = (int)((productItem.Amount * productItem.Price - productItem.ResultSum) * 100),
                        is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(productItem.Product.Category?.Name ?? "-")


                    });

                    foreach (var modifier in productItem.AssignedModifiers)
                    {
                        items.Add(new ItemFull
                        {
                            id = modifier.Id,
                            number = modifier.Product.Number,
                            name = modifier.Product.Name,
                            vat = modifier.TaxPercent ?? 0,
                            result_sum = (int)(modifier.ResultSum * 100),
                            description = modifier.Product.Description?? "-",
                            quantity = modifier.Amount,
                            price = (int)(modifier.Price * 100),
                            base_price = (int)(modifier.Product.Price * 100),
                            discount = (int)((modifier.Amount * modifier.Price - modifier.ResultSum) * 100),
                            is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(modifier.Product.Category?.Name ?? "-")

                        });
                    }
                }
                if (item is IOrderCompoundItem)
                {
                    var compound = item as IOrderCompoundItem;
                    if (compound.PrimaryComponent != null)
                    {
                        var component = compound.PrimaryComponent;

                        // For components the discount is computed with the compound's amount,
                        // which matches the quantity reported on the line.
                        items.Add(new ItemFull
                        {
                            id = component.Id,
                            number = component.Product.Number,
                            name = component.Product.Name,
                            vat = component.TaxPercent ?? 0,
                            result_sum = (int)(component.ResultSum * 100),
                            description = component.Product.Description?? "-",
                            quantity = compound.Amount,
                            price = (int)(component.Price * 100),
                            base_price = (int)(component.Product.Price * 100),
                            discount =(int)((compound.Amount * component.Price - component.ResultSum) * 100),
                            is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(component.Product.Category?.Name ?? "-")

                        });

                        foreach (var modifier in component.Modifiers)
                        {
                            items.Add(new ItemFull
                            {
                                id = modifier.Id,
                                number = modifier.Product.Number,
                                name = modifier.Product.Name,
                                vat = modifier.TaxPercent ?? 0,
                                result_sum = (int)(modifier.ResultSum * 100),
                                description = modifier.Product.Description ?? "-",
                                quantity = modifier.Amount,
                                price = (int)(modifier.Price * 100),
                                base_price = (int)(modifier.Product.Price * 100),
                                discount = (int)((modifier.Amount * modifier.Price - modifier.ResultSum) * 100),
                                is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(modifier.Product.Category?.Name ?? "-")

                            });
                        }
                    }
                    if (compound.SecondaryComponent != null)
                    {
                        var component = compound.SecondaryComponent;

                        items.Add(new ItemFull
                        {
                            id = component.Id,
                            number = component.Product.Number,
                            name = component.Product.Name,
                            vat = component.TaxPercent ?? 0,
                            result_sum = (int)(component.ResultSum * 100),
                            description = component.Product.Description ?? "-",
                            quantity = compound.Amount,
                            price = (int)(component.Price * 100),
                            base_price = (int)(component.Product.Price * 100),
                            discount =(int)((compound.Amount * component.Price - component.ResultSum) * 100),
                            is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(component.Product.Category?.Name ?? "-")

                        });

                        foreach (var modifier in component.Modifiers)
                        {
                            items.Add(new ItemFull
                            {
                                id = modifier.Id,
                                number = modifier.Product.Number,
                                name = modifier.Product.Name,
                                vat = modifier.TaxPercent ?? 0,
                                result_sum = (int)(modifier.ResultSum * 100),
                                description = modifier.Product.Description ?? "-",
                                quantity = modifier.Amount,
                                price = (int)(modifier.Price * 100),
                                base_price = (int)(modifier.Product.Price * 100),
                                discount = (int)((modifier.Amount * modifier.Price - modifier.ResultSum) * 100),
                                is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(modifier.Product.Category?.Name ?? "-")

                            });
                        }
                    }
                    foreach (var modifier in compound.CommonModifiers)
                    {
                        items.Add(new ItemFull
                        {
                            id = modifier.Id,
                            number = modifier.Product.Number,
                            name = modifier.Product.Name,
                            vat = modifier.TaxPercent ?? 0,
                            result_sum = (int)(modifier.ResultSum * 100),
                            description = modifier.Product.Description ?? "-",
                            quantity = modifier.Amount,
                            price = (int)(modifier.Price * 100),
                            base_price = (int)(modifier.Product.Price * 100),
                            discount = (int)((modifier.Amount * modifier.Price - modifier.ResultSum) * 100),
                            is_alcohol = Settings.Default.exclude_categories.OfType<string>().Contains(modifier.Product.Category?.Name ?? "-")

                        });
                    }
                }

            }

            return items;
        }
    }
}
