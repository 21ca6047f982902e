namespace ObneRen.Libs.Validators
{
    /// <summary>
    /// Торговые площадки. Ids below Galnerel_MICEX_B are not floors; Galnerel_OTC_DP is the
    /// default floor.
    /// </summary>
    public enum ETradingGround
    {
        Galnerel_MICEX_B = 1,
        Galnerel_OTC_DP = 4,
        Galnerel_Redemption = 593
    }
}
