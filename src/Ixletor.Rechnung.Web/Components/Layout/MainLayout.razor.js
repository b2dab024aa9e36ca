// Hell/Dunkel-Umschalter: die Wahl bleibt in localStorage "theme", das Skript im Kopf von App liest sie.
document.addEventListener("click", event => {
    if (!event.target.closest(".theme-switch")) {
        return;
    }
    const theme = document.documentElement.dataset.theme === "dark" ? "light" : "dark";
    document.documentElement.dataset.theme = theme;
    localStorage.setItem("theme", theme);
});

// Nach einer erweiterten Navigation das gespeicherte Design wieder setzen.
window.Blazor?.addEventListener("enhancedload", () => {
    document.documentElement.dataset.theme = localStorage.getItem("theme") || "light";
});
