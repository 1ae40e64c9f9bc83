namespace TorleTor
{
    /// <summary>
    /// A user's rights on a face terminal, in the order of its words prvg_none, prvg_user, prvg_admin, prvg_adv_admin.
    /// </summary>
    public enum FaceIdAuthority
    {
        NoAuthority,
        CommonUser,
        CommonAdministrator,
        SeniorAdministrator
    }
}
