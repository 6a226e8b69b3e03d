namespace calderex.Screens
{
    /// <summary>
    /// Codigos de marca de tvScreen.brand, los mismos que usa checkScreens.
    /// </summary>
    public enum TvBrand
    {
        Panasonic = 7,
        LG = 8,
        LG_CR = 9,
        LG_RN = 10,
        Albiral = 11,
        Inves = 12,
        Mitsubishi = 13,
        RLY8 = 15,
        MRI = 20,
        AMTEK = 21,
        VENCO = 22,
        Albiral_LG = 26,
        Philips = 27,
        Linsn = 30,
        IMAGO = 31,
        Hyundai_232 = 50,
        SHARP_232 = 51,
        PhilipsQ = 54
    }
}
