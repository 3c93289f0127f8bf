// Stands in for iikoFront's plugin API (Resto.Front.Api): the dialogs that the host shows for the plugin.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        bool ShowYesNoPopup(string title, string message, string yesButtonText, string noButtonText);
        bool? ShowYesNoCancelPopup(string title, string message);
        void ShowOkPopup(string title, string message, string okButtonText = null);
        void ShowErrorPopup(string message, string title = null);
        int ShowChooserPopup(string title, IList<string> buttons);
        string ShowKeyboard(string title, string initialText);
        DateTime? ShowDateNumpadPopup(DateTime initialDate, string title);
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes dialogType);
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        Card,
        BankCard,
        NumberAll
    }

    public enum NumericInputMode
    {
        Default,
        Digit,
        NumericCode
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
        public bool EnableCardSlider { get; set; }
        public bool EnableBarcode { get; set; }
        public string TabTitleBarcode { get; set; }
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
    }

    public interface IInputDialogResult
    {
    }

    public class PhoneInputDialogResult : IInputDialogResult
    {
        public PhoneInputDialogResult(string phoneNumber) => PhoneNumber = phoneNumber;
        public string PhoneNumber { get; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public BarcodeInputDialogResult(string barcode) => Barcode = barcode;
        public string Barcode { get; }
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result) => Result = result;
        public string Result { get; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string track2) => Track2 = track2;
        public string Track2 { get; }
    }

    public class NumberInputDialogResult : IInputDialogResult
    {
        public NumberInputDialogResult(int number) => Number = number;
        public int Number { get; }
    }
}
