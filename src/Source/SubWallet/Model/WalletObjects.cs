namespace Galvira.SubWallet.Model
{
}
