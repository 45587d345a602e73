// Documentation included for the current namespace
namespace Cydelia.Kryptografi.Distribusjon
{
	///<overview>
	/// The main namespace for the SIFER Message Distribution Provider.
	/// The main component is DistribProvider. It is used as a plug-in provider
	/// to encrypt data as part of the MessageDistribution pipeline.
	///</overview>
	public sealed class NamespaceDoc
	{
		// This class is used only for documentation, no code.
		public NamespaceDoc()
		{
		}
	}
}
