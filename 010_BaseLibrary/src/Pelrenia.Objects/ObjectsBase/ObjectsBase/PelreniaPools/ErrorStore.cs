using Pelrenia.Basic;

namespace Pelrenia
{
    /// <summary>
    /// Lista dos erros da execução, compartilhada entre threads. A descrição de cada erro vem do catálogo
    /// <see cref="PelreniaErrorCode"/>.
    /// </summary>
    public class ErrorStore : IErrorStore
    {
        private readonly object errorsLock = new();
        private readonly List<Error> errors = new();
        private volatile int count;

        /// <summary>
        /// Quantidade de erros, sem bloqueio (para os testes de cancelamento)
        /// </summary>
        public int Count => count;

        /// <summary>
        /// Quantidade de erros, lida sob bloqueio
        /// </summary>
        public int CountLocked()
        {
            lock (errorsLock) return errors.Count;
        }

        public IReadOnlyList<Error> Read()
        {
            lock (errorsLock) return errors.ToArray();
        }

        public List<Error> ReadList()
        {
            lock (errorsLock) return new List<Error>(errors);
        }

        public void Write(int line, int code, string objectType, string messageObject, int? hint)
        {
            Error error = new Error(line, code, ErrorMethods.GetErrorDescription(code), objectType, messageObject, hint);
            lock (errorsLock)
            {
                errors.Add(error);
                count = errors.Count;
            }
        }

        public void Clear()
        {
            lock (errorsLock)
            {
                errors.Clear();
                count = 0;
            }
        }
    }
}
