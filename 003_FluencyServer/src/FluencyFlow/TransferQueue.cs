namespace Fluency.DataDef.TransferQueue
{
}
