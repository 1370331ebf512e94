namespace Setup.Core.Install.StoreAppInstaller;

// Wire types of the store's app install API. SetupJsonContext registers them; nothing in Setup
// reads or writes their fields yet, so they carry none.

public sealed class CrpckManifestDto
{
}

public sealed class BaseAppsResponse
{
}

public sealed class InstallGrantDto
{
}

public sealed class InstallRequestDto
{
}

public sealed class InstallRequestWithVersionDto
{
}

public sealed class Envelope<T>
{
}
