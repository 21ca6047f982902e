namespace ObneRen.Libs.Validators
{
    /// <summary>
    /// Период расчёта. Default is 0, the value of an omitted argument.
    /// </summary>
    public enum EPeriod
    {
        Default = 0,
        Day,
        Week,
        Month1,
        Month3
    }
}
