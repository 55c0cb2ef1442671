
namespace ZalmeZa.Terminal.Ansi
{
}
