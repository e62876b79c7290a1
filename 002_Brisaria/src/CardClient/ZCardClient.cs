namespace Brisaria.CardClient
{
	internal static class ZCardClient
	{
		public const string LibraryName = "ZCardClient";

		/// <summary>
		/// Reading the constant LibraryName never runs this; ZCardReaderManager's static
		/// constructor does the import warm-up before any reader or card is had.
		/// </summary>
		static ZCardClient()
		{
			ZImports.WarmUp();
		}
	}
}
