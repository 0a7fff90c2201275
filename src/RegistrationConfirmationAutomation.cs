/*
 * Supplies a page script that reports whether the listing registration form is ready, clicking
 * through a premium registration notice dialog along the way.
 */
namespace ItemManiaAutoRelist
{
    internal static class RegistrationConfirmationAutomation
    {
        /// <summary>
        /// Evaluates to true at once on the sell_regist page path. Elsewhere it first looks for a
        /// visible premium_btn. Failing that, it looks for a visible button, link or input labelled
        /// exactly with the confirm text inside a dialog-like container whose text mentions the
        /// premium notice. It clicks the button it finds at most once per 600 ms, tracked by a
        /// timestamp attribute on the button, and returns false. Only when no such dialog is
        /// present does it return whether reg_submit is visible.
        /// </summary>
        internal const string ReadyScript =
            "location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0 || (function () {\n" +
            "    function visible(element) {\n" +
            "        if (!element) return false;\n" +
            "        var style = window.getComputedStyle(element);\n" +
            "        return style.display !== 'none' && style.visibility !== 'hidden' && element.getClientRects().length > 0;\n" +
            "    }\n" +
            "    function clean(value) {\n" +
            "        return String(value || '').replace(/\\s+/g, ' ').trim();\n" +
            "    }\n" +
            "    function findPremiumConfirmButton() {\n" +
            "        var direct = document.getElementById('premium_btn');\n" +
            "        if (visible(direct)) return direct;\n" +
            "        var buttons = Array.prototype.slice.call(document.querySelectorAll('button, a, input[type=\"button\"], input[type=\"submit\"]'));\n" +
            "        for (var i = 0; i < buttons.length; i++) {\n" +
            "            var button = buttons[i];\n" +
            "            if (!visible(button)) continue;\n" +
            "            var label = clean(button.value || button.textContent);\n" +
            "            if (label !== '확인') continue;\n" +
            "            var container = button.closest('[role=\"dialog\"], .modal, .layer, .popup, [class*=\"premium\"]') || button.parentElement;\n" +
            "            var surrounding = clean(container ? (container.innerText || container.textContent) : '');\n" +
            "            if (surrounding.indexOf('프리미엄 등록안내') >= 0) return button;\n" +
            "        }\n" +
            "        return null;\n" +
            "    }\n" +
            "    var premiumButton = findPremiumConfirmButton();\n" +
            "    if (premiumButton) {\n" +
            "        var now = Date.now();\n" +
            "        var lastClick = parseInt(premiumButton.getAttribute('data-autorelist-clicked-at') || '0', 10);\n" +
            "        if (!lastClick || now - lastClick >= 600) {\n" +
            "            premiumButton.setAttribute('data-autorelist-clicked-at', String(now));\n" +
            "            premiumButton.click();\n" +
            "        }\n" +
            "        return false;\n" +
            "    }\n" +
            "    return visible(document.getElementById('reg_submit'));\n" +
            "})()";
    }
}
