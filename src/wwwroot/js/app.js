// Functions that the components invoke through JS interop.
window.log = (message) => console.log(message);

const dataTables = {};

// Makes the table a DataTables table, in the given language where DataTables has it.
window.initDataTable = async (tableId, language) => {
    const options = {};
    const translation = await fetch(`lib/datatables/i18n/${language}.json`);
    if (translation.ok) {
        options.language = await translation.json();
    }
    dataTables[tableId] = { table: new DataTable('#' + tableId, options), language };
};

// Hands the table's rows back to Blazor, and makes it a DataTables table again once they change.
window.reinitDataTable = (tableId) => {
    const current = dataTables[tableId];
    if (!current) return;
    current.table.destroy();
    const body = document.querySelector(`#${tableId} tbody`);
    let done = false;
    const again = () => {
        if (done) return;
        done = true;
        observer.disconnect();
        initDataTable(tableId, current.language);
    };
    const observer = new MutationObserver(again);
    observer.observe(body, { childList: true });
    setTimeout(again, 1000);
};
