// Called by ItemList: gives the list the keyboard focus.
window.vmFocusElement = function (element) {
    if (element) element.focus();
};

// Called by ItemList: scrolls the list's container so that row `index` of `itemSize` pixels is in view.
window.vmScrollToIndex = function (element, index, itemSize) {
    if (!element) return;
    var container = element.parentElement || element;
    var top = index * itemSize;
    if (top < container.scrollTop) container.scrollTop = top;
    else if (top + itemSize > container.scrollTop + container.clientHeight) container.scrollTop = top + itemSize - container.clientHeight;
};

// ItemList handles the arrow keys itself; the browser must not also scroll the list's container.
document.addEventListener("keydown", function (e) {
    if (/^Arrow/.test(e.key) && e.target.classList.contains("itemlist-keyboard-wrapper"))
        e.preventDefault();
});
