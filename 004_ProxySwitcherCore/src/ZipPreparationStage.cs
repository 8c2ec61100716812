namespace ProxySwitcher.Core;

public enum ZipPreparationStage
{
    Hashing,
    Completed,
}
