const pluginId = '095db6d6-5ecc-4ec3-85ea-7756dd6d958c';
const checkboxes = ['EnableMcpServer', 'EnableWriteTools', 'EnableAutoUpdate', 'AutoInstallUpdates'];
const texts = ['ListenAddress', 'ApiKey', 'McpUrl', 'ServerUrl', 'AllowedOrigins', 'AllowedTaskKeys', 'UpdateFeedUrl', 'UpdateToken'];

export default function (view) {
    const field = id => view.querySelector('#' + id);

    view.addEventListener('viewshow', function () {
        Dashboard.showLoadingMsg();
        ApiClient.getPluginConfiguration(pluginId).then(function (config) {
            checkboxes.forEach(id => { field(id).checked = !!config[id]; });
            texts.forEach(id => { field(id).value = config[id] || ''; });
            field('McpPort').value = config.McpPort;
            Dashboard.hideLoadingMsg();
        });
    });

    view.querySelector('.emcpyConfigForm').addEventListener('submit', function (e) {
        e.preventDefault();
        Dashboard.showLoadingMsg();
        ApiClient.getPluginConfiguration(pluginId).then(function (config) {
            checkboxes.forEach(id => { config[id] = field(id).checked; });
            texts.forEach(id => { config[id] = field(id).value.trim(); });
            config.McpPort = parseInt(field('McpPort').value, 10);
            return ApiClient.updatePluginConfiguration(pluginId, config);
        }).then(Dashboard.processPluginConfigurationUpdateResult);
        return false;
    });
}
