namespace TokensUsage.Contracts;

public enum CollectionState
{
  Starting,
  Importing,
  Idle,
  Scanning,
  FolderNotFound,
  Error,
}
