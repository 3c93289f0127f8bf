/*
 * Declares plain data classes whose lowercase, underscore-separated property names match the field
 * names of request and response bodies, with no logic in any of them. Requests for client lookup,
 * preorder, confirm codes and payment carry a phone, barcode or pan_hash along with item lists.
 * Responses nest shared types such as User, LoyalityCard, Company and Place. LorneniaData gathers
 * the client, preorder and payment responses for one order under its orderId.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.TormeTix
{
    public class ConfirmRequest
    {
        public string t { get; set; }
        public int s { get; set; }
        public string fn { get; set; }
        public string raw { get; set; }
        /// <summary>
        /// The receipt can be referenced by an integer receipt_id, by a string receipt_uuid, or by
        /// both.
        /// </summary>
        public int receipt_id { get; set; }
        public string receipt_uuid { get; set; }
    }


    public class PaymentConfirmCodeRequest
    {
        /// <summary>
        /// Here points is a non-nullable int, so leaving it unset gives 0. In PaymentRequest the
        /// same field gives null.
        /// </summary>
        public int points { get; set; }
        public string terminal_id { get; set; }
    }

    public class PaymentResponse
    {
        public int order_id { get; set; }

        public LoyalityCard loyality_card { get; set; }

    }

    public class PaymentRequest
    {
        public string terminal_id { get; set; }
        public int sum { get; set; }
        /// <summary>
        /// code_id and points are nullable, so leaving them unset gives null rather than 0. This
        /// keeps "not given" apart from a real zero.
        /// </summary>
        public int? code_id { get; set; }
        public string code { get; set; }
        /// <summary>
        /// Payments carry the short Item type, not ItemFull.
        /// </summary>
        public List<Item> items { get; set; }
        public int? points { get; set; }
        public string tips_link { get; set; }
    }

    public class PreorderResponse
    {
        public int client_id { get; set; }
        public User client { get; set; }
        public int discount_card_id { get; set; }
        public string card_level { get; set; }
        public int max_discount { get; set; }
        public int max_points { get; set; } // Максимально доступная к оплате сумма в баллах
        public int all_points { get; set; } // Баланс баллов на счёте пользователя
        public int accrual_points { get; set; } // Количество начисляемых по сумме чека баллов
        public bool accrual_available { get; set; } // Флаг возможности начислить баллы
        public bool write_off_available { get; set; } // Флаг возможности оплатить баллами
        public bool needs_code { get; set; } // True – оплата возможна только при подтверждении кода
    }

    /// <summary>
    /// Prices and sums are int, so money amounts are whole numbers in whatever unit they use.
    /// Quantity is decimal, so fractional amounts such as 0.5 fit.
    /// </summary>
    public class Item
    {
        public string name { get; set; }
        public int price { get; set; }
        public decimal quantity { get; set; }
        public int sum { get; set; }
        public bool is_tobacco { get; set; }
        /// <summary>
        /// Typed object, so it accepts a number, a string or null without any conversion.
        /// </summary>
        public object price_mrp { get; set; }
        public bool is_alcohol { get; set; }
    }
    /// <summary>
    /// Splits the price into base_price, discount and result_sum, and adds an id, a number and an
    /// optional vat. It has no sum field.
    /// </summary>
    public class ItemFull
    {
        public string description { get; set; }
        public string name { get; set; }
        public int price { get; set; }
        public decimal quantity { get; set; }
        public bool is_tobacco { get; set; }
        public object price_mrp { get; set; }
        public Guid id { get; set; }
        public string number { get; set; }
        /// <summary>
        /// Nullable, so a missing VAT value stays null instead of becoming 0.
        /// </summary>
        public decimal? vat { get; set; }
        public int result_sum { get; set; }
        public int base_price { get; set; }
        public int discount { get; set; }
        public bool is_alcohol { get; set; }
    }

    public class PreorderRequest
    {
        /// <summary>
        /// A plain int, so an unset client_id is 0, not null.
        /// </summary>
        public int client_id { get; set; }
        public string phone { get; set; }
        public string barcode { get; set; }
        public string place_id { get; set; }
        public int sum { get; set; }
        public string pan_hash { get; set; }
        public List<Item> items { get; set; }
        /// <summary>
        /// Stays null unless assigned, rather than starting as an empty list.
        /// </summary>
        public List<string> promocodes { get; set; }
    }

	public class LoyalityCard
	{
        public int id { get; set; }
        public int points { get; set; }
        public int user_id { get; set; }
        public string barcode { get; set; }
        public string url { get; set; }
    }

    public class ClientResponse
    {
        public int user_id { get; set; }
        public LoyalityCard loyality_card { get; set; }
        public User user { get; set; }
    }

    public class User
    {
        public int id { get; set; }
        public string phone { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        /// <summary>
        /// Typed object, so an email of any value shape, including null, is held as is.
        /// </summary>
        public object email { get; set; }
    }

    public class ClientRequest
    {
        public string phone { get; set; }
        public string barcode { get; set; }
        public string pan_hash { get; set; }
    }

    public class CheckPlaceSettingRequest
    {
        public string company_id { get; set; }
        /// <summary>
        /// place_id is a string here and in PreorderRequest, but an int in Place.id and
        /// CashMachine.place_id. Passing values between them needs an explicit conversion.
        /// </summary>
        public string place_id { get; set; }

    }
    public class AdditionalInfo
    {
        public string bank_name { get; set; }
        public string bik { get; set; }
        public string calc_account { get; set; }
        public string mcc { get; set; }
    }

    public class CashMachine
    {
        public string id { get; set; }
        public string serial { get; set; }
        public int place_id { get; set; }
        public AdditionalInfo additional_info { get; set; }
    }

    public class Company
    {
        public int id { get; set; }
        public string name { get; set; }
        public string inn { get; set; }
        public List<Place> places { get; set; }
    }

    public class Place
    {
        public int id { get; set; }
        public string name { get; set; }
        public string address { get; set; }
        public bool is_user_cashier { get; set; }
        public List<CashMachine> cash_machines { get; set; }
    }

    public class CompanyResponse
    {
        public Company company { get; set; }
        public string lornenia_status { get; set; }
        /// <summary>
        /// Held as raw text, so the expiry is never parsed as a date in this class.
        /// </summary>
        public string expired_at { get; set; }
        public string link { get; set; }
        public User user { get; set; }
        public bool lornenia_pay_available { get; set; }
    }
    /// <summary>
    /// The response and processed properties have internal setters, so only code in the same
    /// assembly can change them. All other properties are public.
    /// </summary>
    public class LorneniaData : IStorageItem
    {
        public Guid orderId { get; set; }
        public ClientResponse client { get; set; }
        /// <summary>
        /// A decimal, unlike the int point counts in the responses, so fractional values fit.
        /// </summary>
        public decimal bonus { get; set; }
        public PaymentResponse payment_response { get; set; }
        public object response { get; internal set; }

        public PreorderResponse preorder { get; set; }
        public bool refunded { get; set; }
        /// <summary>
        /// false is also the bool default, so every new instance starts unprocessed either way.
        /// </summary>
        public bool processed { get; internal set; } = false;
    }

    public class SendConfirmCodeRequest
    {
        public string phone { get; set; }
        public string pan_hash { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string birthday { get; set; }
        /// <summary>
        /// Nullable, so gender can be left out as null instead of being sent as 0.
        /// </summary>
        public int? gender { get; set; }

    }

    public class ConfirmCodeResponse
    {
        /// <summary>
        /// A plain int; it converts implicitly into the nullable PaymentRequest.code_id when copied
        /// there.
        /// </summary>
        public int code_id { get; set; }
        public string code { get; set; }
    }
}
