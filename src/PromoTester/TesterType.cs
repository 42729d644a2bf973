namespace PromoTester
{
    /// <summary>
    /// The tester's user type (aux_user_type_id), with the values of UniversalTestReader.BASIC_USER,
    /// LIVE_USER and SUPER_USER.
    /// </summary>
    public enum TesterType
    {
        basic_user = UniversalTestReader.BASIC_USER,
        live_user = UniversalTestReader.LIVE_USER,
        super_user = UniversalTestReader.SUPER_USER
    }
}
