namespace Brisaria.CardClient
{
	internal static class ZCardClient
	{
		public const string LibraryName = "ZCardClient";

		/// <summary>
		/// Import warm-up runs before the first use of the library constant's owner.
		/// </summary>
		static ZCardClient()
		{
			ZImports.WarmUp();
		}
	}
}
