using EvsaZo.Models;
using EvsaZo.Providers;
using EvsaZo.Repositories;
using HerboldRacing;

namespace EvsaZo.Services
{
    /// <summary>
    /// Holds at most one loaded driver; a session update with a new driver starts a new load loop
    /// and takes over from the old one through _loadingDriverId.
    /// </summary>
    public class UserService
    {
        /// <summary>
        /// Intervalos de los reintentos cuando la API de Ixterel está caída o alguna petición falla.
        /// Se repite indefinidamente hasta cargar el usuario o hasta que cambie el piloto de la sesión.
        /// </summary>
        internal static readonly TimeSpan[] DefaultRetryDelays =
        [
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(5)
        ];

        private readonly IUserRepository _userRepository;
        private readonly TimeSpan[] _retryDelays;
        /// <summary>
        /// Driver whose user is currently in User/IracingUser; 0 until the first successful load.
        /// </summary>
        private int _loadedDriverId;
        /// <summary>
        /// Driver whose load loop is running, or 0; a loop stops retrying as soon as this no longer
        /// holds its own id.
        /// </summary>
        private int _loadingDriverId;

        public UserIxterel? User { get; private set; }
        public UserIracing? IracingUser { get; private set; }
        public bool IsLoaded => User != null && IracingUser != null;

        public IxterelApiService ApiService { get; }
        public event Action<UserIxterel?, UserIracing?>? OnUserLoaded;

        public UserService(IxterelApiService apiService, IRacingSession iracingSession)
            : this(apiService, new UserRepository(apiService), DefaultRetryDelays)
        {
            // Every session update calls LoadAsync, so repeated updates for the same driver are
            // filtered there, not here.
            iracingSession.OnSessionUpdated += OnSessionUpdated;
        }

        /// <summary>Constructor con inyección de repositorio y de intervalos de reintento.</summary>
        public UserService(IxterelApiService apiService, IUserRepository userRepository, TimeSpan[] retryDelays)
        {
            ApiService = apiService;
            _userRepository = userRepository;
            _retryDelays = retryDelays;
        }

        private void OnSessionUpdated(IRacingSdkSessionInfo? sessionInfo)
        {
            // A missing session or driver gives 0, which LoadAsync ignores.
            var driverId = sessionInfo?.DriverInfo?.DriverUserID ?? 0;
            // Fire and forget: LoadAsync catches per-attempt errors itself, so the returned task
            // is not awaited.
            _ = LoadAsync(driverId);
        }

        /// <summary>
        /// Carga el usuario para un piloto. Si falla (p. ej. la API no responde), reintenta en
        /// segundo plano con esperas crecientes hasta lograrlo, sin bloquear el hilo que lo invoca.
        /// Un cambio de piloto en la sesión cancela los reintentos del anterior desde el adquisidor.
        /// </summary>
        public async Task LoadAsync(int driverId)
        {
            // Zero or negative ids and the already loaded driver start no load, so repeated session
            // updates cause no extra requests. Back to the loaded driver, a loop still loading
            // another one is relieved, so it can't replace the driver in session.
            if (driverId <= 0 || driverId == _loadedDriverId)
            {
                if (driverId > 0) Volatile.Write(ref _loadingDriverId, 0);
                return;
            }

            // Solo un cargador por piloto; el parámetro tapa un cambio entre la comprobación y el store.
            if (Interlocked.Exchange(ref _loadingDriverId, driverId) == driverId)
            {
                return;
            }

            try
            {
                var attempt = 0;
                while (!await TryLoadAsync(driverId))
                {
                    // Un cambio de piloto en la sesión releva a este adquisidor; no se hacen más peticiones.
                    if (Volatile.Read(ref _loadingDriverId) != driverId)
                    {
                        return;
                    }

                    // Attempts past the end of the table keep using the last delay: 15 s, 30 s, 1
                    // min, 2 min, then 5 min forever.
                    var delay = _retryDelays[Math.Min(attempt, _retryDelays.Length - 1)];
                    AppLogger.Log($"[UserService] Se reintenta cargar {driverId} en {delay.TotalSeconds:0} s");
                    await Task.Delay(delay);
                    // Checked again after the wait, since a driver change during a five-minute
                    // delay would otherwise cost one more full attempt.
                    if (Volatile.Read(ref _loadingDriverId) != driverId)
                    {
                        return;
                    }

                    attempt++;
                }
            }
            finally
            {
                // Only clears the slot if it still holds this driver, so a loop that was relieved
                // never wipes the id of the loop that replaced it.
                Interlocked.CompareExchange(ref _loadingDriverId, 0, driverId);
            }
        }

        /// <summary>Un intento completo. Devuelve false si algo falló, para que el bucle reintente.</summary>
        private async Task<bool> TryLoadAsync(int driverId)
        {
            AppLogger.Log($"[UserService] Cargando usuario {driverId}...");
            try
            {
                var irUser = await _userRepository.GetIracingUserAsync(driverId);
                // A user without a display name counts as a failure, because the name is needed to
                // create or rename the backend account.
                if (irUser == null || string.IsNullOrWhiteSpace(irUser.DisplayName))
                {
                    AppLogger.Log($"[UserService] Sin datos de iRacing para {driverId}");
                    return false;
                }

                // An unknown driver gets a backend account created from the iRacing name.
                var user = await _userRepository.GetIxterelUserAsync(driverId)
                           ?? await _userRepository.CreateIxterelUserFromIracingAsync(driverId, irUser.DisplayName);
                if (user == null)
                {
                    AppLogger.Log($"[UserService] Fallo al cargar usuario {driverId}");
                    return false;
                }

                // Rename and ping need the backend id; a user without one is still accepted as
                // loaded.
                if (!string.IsNullOrEmpty(user.Id))
                {
                    // A failed rename keeps the old name locally and does not fail the attempt.
                    if (user.Username != irUser.DisplayName &&
                        await _userRepository.UpdateUsernameAsync(user.Id, irUser.DisplayName))
                    {
                        user.Username = irUser.DisplayName;
                    }

                    // A failed ping keeps the user already fetched.
                    if (await _userRepository.PingSessionAsync(user.Id) is { } refreshed)
                    {
                        user = refreshed;
                    }
                }

                // Si mientras tanto llegó otro piloto, éste ya no vale; no notifico ni me quedo marcado
                if (Volatile.Read(ref _loadingDriverId) != driverId)
                {
                    // Returns true so the relieved loop stops instead of retrying for a driver no
                    // longer in the session.
                    return true;
                }

                _loadedDriverId = driverId;
                User = user;
                IracingUser = irUser;
                AppLogger.Log($"[UserService] Usuario listo: {user.IracingId}");
                OnUserLoaded?.Invoke(user, irUser);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[UserService] Error cargando usuario {driverId}: {ex.Message}");
                return false;
            }
        }
    }
}
