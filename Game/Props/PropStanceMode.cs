namespace App.Game.Props
{
    /// <summary>構えの送り方。Keys は決まった段、Aim は仰角を連続で変える。</summary>
    public enum PropStanceMode
    {
        Keys,
        Aim,
    }
}
