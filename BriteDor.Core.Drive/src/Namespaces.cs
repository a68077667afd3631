// Пространства имён, которые подключают файлы ядра (using): типы в них не вынесены.
namespace BriteDor.Core.Registers { }
namespace BriteDor.Core.Registry { }
