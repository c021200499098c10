namespace ZensaTo.Shared
{
}
