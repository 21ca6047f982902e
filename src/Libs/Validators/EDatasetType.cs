namespace ObneRen.Libs.Validators
{
    /// <summary>
    /// Кривая для расчёта z-спреда. ZSpread is 0, the value of an omitted argument.
    /// </summary>
    public enum EDatasetType
    {
        ZSpread = 0,
        ZSpreadIstrip,
        ZSpreadSwaps
    }
}
