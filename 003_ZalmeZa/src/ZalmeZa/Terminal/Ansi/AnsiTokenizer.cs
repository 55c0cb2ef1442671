using Dravidor.Extensibility;

namespace ZalmeZa.Terminal.Ansi
{
}
