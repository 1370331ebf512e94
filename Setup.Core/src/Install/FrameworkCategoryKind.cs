namespace Setup.Core.Install;

/// <summary>The four parts of a framework release, each a package of its own in the store.</summary>
public enum FrameworkCategoryKind
{
    Framework,
    ApplicationService,
    WorkflowService,
    Web,
}
