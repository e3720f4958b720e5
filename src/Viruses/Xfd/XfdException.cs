namespace MediaAnalyzer.Viruses.Xfd;

/// <summary>
/// The package, or the library inside it, could not be taken apart at all.
/// </summary>
/// <remarks>
/// <para>
/// Distinct from <see cref="XfdFailure"/>, which is one file's packer going wrong: this is the
/// tools themselves being unusable, which means no file can be looked at and the caller should
/// say so rather than report a clean scan.
/// </para>
/// </remarks>
public sealed class XfdException : Exception
{
	public XfdException(string message, Exception? inner = null)
		: base(message, inner)
	{
	}
}
