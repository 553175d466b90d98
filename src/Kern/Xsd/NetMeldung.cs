/*
 * Immutable pair of a NetArt kind and a name.
 */
namespace Talrolor.ERechnung.Kern.Xsd
{
	internal sealed class NetMeldung
	{
		public NetArt Art { get; }
		public string Name { get; }

		public NetMeldung(NetArt art, string name)
		{
			Art = art;
			Name = name;
		}
	}
}
