using System.Linq;

namespace AlreTro.Steps
{
	/// <summary>
	/// Applies each descriptor file that names a loaded assembly, through a UnityResolveFromXmlStep
	/// inserted right after this step.
	/// </summary>
	public class BlacklistImplicitlyFromFilesStep : BaseUnityStep
	{
		protected override void Process()
		{
			foreach (var file in Context.GetLinkXmlFilesFromDescriptorDirectory().ToArray())
				Context.Pipeline.AddStepAfter(this, new UnityResolveFromXmlStep(file));
		}
	}
}
