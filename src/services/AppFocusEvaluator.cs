using System;
using Serilog;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Tells whether the app in front is focus-negative (by FocusNegativeService) and raises
    /// OnFocusStatusChanged when that status changes; the warning overlay follows it.
    /// </summary>
    public class AppFocusEvaluator
    {
        private readonly FocusNegativeService _focusNegativeService;
        private string _source;
        private string _subtype;
        private bool _isFocusNegative;

        public event Action<bool> OnFocusStatusChanged;

        public AppFocusEvaluator(FocusNegativeService focusNegativeService)
        {
            _focusNegativeService = focusNegativeService;
        }

        public void EvaluateApp(string source, string subtype)
        {
            _source = source;
            _subtype = subtype;
            var isFocusNegative = _focusNegativeService.IsAppFocusNegative(source, subtype);
            if (isFocusNegative == _isFocusNegative) return;
            _isFocusNegative = isFocusNegative;
            Log.Information("AppFocusEvaluator: {Source} focus-negative = {Status}", source, isFocusNegative);
            OnFocusStatusChanged?.Invoke(isFocusNegative);
        }

        /// <summary>Evaluates the last app again (e.g. after the rules changed) and raises the status even if unchanged.</summary>
        public void ForceReevaluation()
        {
            _isFocusNegative = _focusNegativeService.IsAppFocusNegative(_source, _subtype);
            OnFocusStatusChanged?.Invoke(_isFocusNegative);
        }
    }
}
