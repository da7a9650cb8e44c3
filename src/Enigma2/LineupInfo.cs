namespace Headend.Enigma2;

/// <summary>Un bouquet al boxei: referinta lui si numele lui.</summary>
/// <param name="Reference">«<c>sref</c>» intreg al bouquet-ului, asa cum il da OpenWebif.</param>
public sealed record Bouquet(string Reference, string Name);

/// <summary>Un serviciu dintr-un bouquet, inainte de a i se da numar de canal.</summary>
public sealed record BoxService(ServiceReference Reference, string Name);
