namespace Teltaren.Core.Fleet;

// PLACEHOLDER: filled under issue "Fleet".
public enum RemoteAction { QuickScan }
