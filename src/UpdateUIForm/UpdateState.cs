/*
 * Lists the stages of an update as the UI form tracks them, each pinned to an explicit integer
 * from zero to five.
 */
namespace UpdateUIForm
{
    public enum UpdateState
    {
        Extracting =0,
        Updating =1,
        Paused =2,
        UpdatingDatabase =3,
        End =4,
        Error =5,
    }
}
