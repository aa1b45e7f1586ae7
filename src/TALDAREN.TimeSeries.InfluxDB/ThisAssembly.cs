using System.Reflection;
#nullable enable

/// <summary>
/// Provides programmatic access to the git commit ID used to build this assembly.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.6.139.59561")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute] // Tell Coverlet that this is codegen and *should* be excluded from code coverage
static partial class ThisAssembly {
	/// <summary>
	/// The file version for this assembly.
	/// </summary>
	internal const string AssemblyFileVersion = "2.16.1.1";

	/// <summary>
	/// The informational version for this assembly. This value is the exact value that the compiler will produce for the InformationalVersionAttribute on the assembly.
	/// </summary>
	internal const string AssemblyInformationalVersion = "2.16.1.1+53f9e92aa0";

	/// <summary>
	/// The assembly configuration for this assembly.
	/// </summary>
	internal const string AssemblyConfiguration = "Release";

	/// <summary>
	/// The root namespace of all public symbols declared in this project.
	/// </summary>
	internal const string RootNamespace = "TALDAREN.TimeSeries.InfluxDB";

	/// <summary>
	/// The title of this assembly.
	/// </summary>
	internal const string AssemblyTitle = "TALDAREN.TimeSeries.InfluxDB";

	/// <summary>
	/// The assembly name.
	/// </summary>
	internal const string AssemblyName = "TALDAREN.TimeSeries.InfluxDB";

	/// <summary>
	/// The <see cref="Version"/> of this assembly.
	/// </summary>
	internal const string AssemblyVersion = "2.16.0.0";

	/// <summary>
	/// This is the full commit hash the assembly was built from.
	/// </summary>
	internal const string GitCommitId = "53f9e92aa0d7ef3e0de5c8ef7836f2865cc098e7";
	/// <summary>
	/// The commit time is held as UTC ticks, so it needs no parsing at run time.
	/// </summary>
	internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(638584512980000000, global::System.DateTimeKind.Utc);

	/// <summary>
	/// False means no prerelease suffix, so the informational version is the file version plus the
	/// commit.
	/// </summary>
	internal const bool IsPrerelease = false;
	/// <summary>
	/// Marks this build as coming from a public release branch.
	/// </summary>
	internal const bool IsPublicRelease = true;
}
