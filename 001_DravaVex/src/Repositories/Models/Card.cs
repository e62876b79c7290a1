namespace DravaVex.Repositories.Models
{
    /// <summary>
    /// A card's stored secrets, keyed by its CPLC in hex.
    /// </summary>
    public class Card
    {
        #region Properties

        public string Cplc { get; set; }
        public byte[] Passphrase { get; set; }
        public byte[] Puk { get; set; }
        public byte[] ManufacturerKey { get; set; }
        public byte[] CustomerKey { get; set; }

        #endregion
    }
}
