/*
 * Declares a window contract whose Open takes a card reader, a card and a CloseDelegate callback,
 * alongside a Success/Fail CloseType enum.
 */
using Brisaria.SmartCards;

namespace DravaVex.UserControls
{
    public delegate void CloseDelegate(object sender, CloseEventArgs args);

    public enum CloseType
    {
        Success,
        Fail
    }

    public interface IWindow
    {
        void Open(Brisaria.SmartCards.ZCardReader cardReader, Brisaria.SmartCards.ZCard card, CloseDelegate closeCallback);
        void Close();
    }
}
